CREATE TABLE klienci (id INT PRIMARY KEY, nazwa NVARCHAR(100))
GO
CREATE INDEX ix_klienci_nazwa ON klienci (nazwa)
