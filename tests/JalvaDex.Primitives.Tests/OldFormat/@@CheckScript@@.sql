SELECT ''
GO
SELECT 'Wymagana wersja 2' FROM wersja WHERE numer < 2
