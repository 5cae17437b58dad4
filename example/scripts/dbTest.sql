-- Pusty wynik: aktualizacjê mo¿na wykonaæ
SELECT ''
