-- The example database of the business-layer stand-in (stubs/Mirivio.Business): a user demo with
-- the password demo, and two small business tables.
CREATE TABLE Users (Login TEXT PRIMARY KEY, PasswordHash TEXT NOT NULL);
INSERT INTO Users VALUES ('demo', '2a97516c354b68848cdbd8f54a226a0a55b21ed138e207ad6c5cbb9c00aa5aea');

CREATE TABLE Customers (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, City TEXT);
INSERT INTO Customers VALUES (1, 'Kowalski Sp. z o.o.', 'Kraków'), (2, 'Nowak i Synowie', 'Gdańsk'), (3, 'Zielińska Handel', NULL);

CREATE TABLE Invoices (Id INTEGER PRIMARY KEY, CustomerId INTEGER NOT NULL REFERENCES Customers(Id), Number TEXT NOT NULL, Amount REAL NOT NULL);
INSERT INTO Invoices VALUES (1, 1, 'FV/2024/001', 1230.00), (2, 1, 'FV/2024/002', 99.90), (3, 2, 'FV/2024/003', 4500.50);
