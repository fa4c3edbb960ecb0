-- The rows a new, empty database starts with.
INSERT INTO goodsgroups (ID, Code, Name, Name2) VALUES (1, '001', 'Default', 'Default');
INSERT INTO objectsgroups (ID, Code, Name, Name2) VALUES (1, '', 'Default', 'Default');
INSERT INTO partnersgroups (ID, Code, Name, Name2) VALUES (1, '', 'Default', 'Default');
INSERT INTO usersgroups (ID, Code, Name, Name2) VALUES (1, '', 'Default', 'Default');
INSERT INTO users (ID, Code, Name, Name2) VALUES (1, '', 'Default', 'Default');
INSERT INTO objects (ID, Code, Name, Name2, GroupID, CurrencyID, Type) VALUES (1, '', 'Default', 'Default', 1, 1, 3);
INSERT INTO partners (ID, Code, Company, Company2, GroupID) VALUES (1, '', 'Default', 'Default', 1);
INSERT INTO vatgroups (ID, Code, Name, VATValue) VALUES (1, '1', 'Default', 0);
INSERT INTO currencies (ID, Currency, Description, ExchangeRate, ExchangeRateOut, Symbol) VALUES (1, 'EUR', 'Euro', 1, 1, '€');
INSERT INTO paymenttypes (ID, Name, PaymentMethod) VALUES (1, 'Cash', 1);
INSERT INTO paymenttypes (ID, Name, PaymentMethod) VALUES (2, 'Bank transfer', 2);
INSERT INTO paymenttypes (ID, Name, PaymentMethod) VALUES (3, 'Card', 3);
INSERT INTO lots (ID, SerialNo, Location) VALUES (1, 'NA', '');
INSERT INTO cashbooktypes (ID, Name, BaseType) VALUES (1, 'Income', 6);
INSERT INTO cashbooktypes (ID, Name, BaseType) VALUES (2, 'Expense', 7);
