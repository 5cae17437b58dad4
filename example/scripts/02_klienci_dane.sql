INSERT INTO klienci (id, nazwa) VALUES (1, 'Kowalski')
GO
INSERT INTO klienci (id, nazwa) VALUES (2, 'Nowak')
