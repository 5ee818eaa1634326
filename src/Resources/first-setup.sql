-- First setup of a new database (run once with the sqlite3 shell after the program has created the schema):
-- the client (the cooperative) and its one branch, which the program needs to start. Change the values.
INSERT INTO client_parameter (param, value) VALUES
    ('CLIENT_NAME', 'Musterwinzer'),
    ('CLIENT_NAME_TYPE', 'eGen'),
    ('CLIENT_NAME_TOKEN', 'Winzergenossenschaft'),
    ('CLIENT_NAME_SHORT', 'WG Musterort'),
    ('CLIENT_ADDRESS', 'Hauptstraße 1'),
    ('CLIENT_PLZ', '1000'),
    ('CLIENT_ORT', 'Musterort');
INSERT INTO branch (zwstid, name, address) VALUES ('X', 'Musterort', 'Hauptstraße 1');
INSERT INTO season (year, currency) VALUES (strftime('%Y', 'now'), 'EUR');
