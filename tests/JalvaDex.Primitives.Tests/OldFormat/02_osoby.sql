INSERT INTO osoby VALUES (2, 'Jan')
