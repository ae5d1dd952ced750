-- Dati dello stand-in del server: il rivenditore, il cliente (partita IVA di serials.txt), i moduli
-- con le licenze del cliente e le news del rivenditore.
INSERT INTO Rivenditori (IdRivenditore, Username) VALUES (1, 'rivenditore');
INSERT INTO Clienti (IdCliente, IdRivenditore, PartitaIVA) VALUES (1, 1, '01234567890');
INSERT INTO Moduli (IdModulo, NomeApplicazione, NomeModulo, FlagLicenzaRichiesta, MinDataLicenza) VALUES
    (1, 'CONTAB', 'Contabilita', 1, NULL), (2, 'PAGHE', 'Paghe', 1, NULL), (3, 'SYSINTW', 'Interfaccia applicativi', 0, NULL);
INSERT INTO LicenzeModuli (CodiceModulo, IdModulo) VALUES ('CT', 1), ('PG', 2);
INSERT INTO LicenzeClienti (IdCliente, CodiceModulo, DataPrimaAttivazione) VALUES (1, 'CT', '2019-01-15'), (1, 'PG', '2020-02-01');
INSERT INTO News (Id, IdRivenditore, Title, Description, Date, StartDate, EndDate, Publish) VALUES
    (UUID(), 1, 'Nuova versione della contabilita', 'E'' disponibile la versione 2023.3 della <b>contabilita</b>.', NOW(), NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 30 DAY, 1),
    (UUID(), 1, 'Chiusura per ferie', 'L''assistenza resta chiusa dal 24 al 26 dicembre.', NOW() - INTERVAL 1 DAY, NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 30 DAY, 1),
    (UUID(), 1, 'Bozza', 'Non pubblicata.', NOW(), NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 30 DAY, 0);
