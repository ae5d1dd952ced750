-- Schema del database degli aggiornamenti (news dei rivenditori, licenze dei clienti), nel dialetto
-- di MariaDB: solo le tabelle e le colonne che l'SQL di NewsGateway e UpdatesGateway usa.
DROP PROCEDURE IF EXISTS sp_CreareNews;
DROP PROCEDURE IF EXISTS sp_VerificareLicenzaCliente;
DROP TABLE IF EXISTS News, LicenzeClienti, LicenzeModuli, Moduli, Clienti, Rivenditori;

CREATE TABLE Rivenditori (
    IdRivenditore INT AUTO_INCREMENT PRIMARY KEY,
    Username VARCHAR(50) NOT NULL UNIQUE
);

CREATE TABLE Clienti (
    IdCliente INT AUTO_INCREMENT PRIMARY KEY,
    IdRivenditore INT NOT NULL REFERENCES Rivenditori (IdRivenditore),
    PartitaIVA VARCHAR(11) NOT NULL UNIQUE
);

CREATE TABLE News (
    Id CHAR(36) NOT NULL PRIMARY KEY,
    IdRivenditore INT NOT NULL REFERENCES Rivenditori (IdRivenditore),
    Title VARCHAR(200) NOT NULL,
    Description TEXT NOT NULL,
    Date DATETIME NOT NULL,
    StartDate DATETIME NOT NULL,
    EndDate DATETIME NOT NULL,
    Publish TINYINT(1) NOT NULL
);

-- MinDataLicenza: nascita del modulo; FlagLicenzaRichiesta = 0: il modulo non chiede licenza
CREATE TABLE Moduli (
    IdModulo INT AUTO_INCREMENT PRIMARY KEY,
    NomeApplicazione VARCHAR(50) NOT NULL,
    NomeModulo VARCHAR(100) NOT NULL,
    FlagLicenzaRichiesta TINYINT(1) NOT NULL DEFAULT 1,
    MinDataLicenza DATETIME NULL
);

CREATE TABLE LicenzeModuli (
    CodiceModulo VARCHAR(20) NOT NULL,
    IdModulo INT NOT NULL REFERENCES Moduli (IdModulo)
);

CREATE TABLE LicenzeClienti (
    IdCliente INT NOT NULL REFERENCES Clienti (IdCliente),
    CodiceModulo VARCHAR(20) NOT NULL,
    DataPrimaAttivazione DATETIME NOT NULL
);

-- La news per il rivenditore con quello Username
CREATE PROCEDURE sp_CreareNews (IN pIdNews CHAR(36), IN pTitle VARCHAR(200), IN pDescription TEXT,
    IN pDate DATETIME, IN pStartDate DATETIME, IN pEndDate DATETIME, IN pPublish TINYINT, IN pReseller VARCHAR(50))
    INSERT INTO News (Id, IdRivenditore, Title, Description, Date, StartDate, EndDate, Publish)
    SELECT pIdNews, R.IdRivenditore, pTitle, pDescription, pDate, pStartDate, pEndDate, pPublish
    FROM Rivenditori R WHERE R.Username = pReseller;

-- pHasLicenza > 0 quando il cliente ha la licenza del modulo, o il modulo non la chiede
-- (stessa regola della query di UpdatesGateway.GetInstallableModules)
CREATE PROCEDURE sp_VerificareLicenzaCliente (IN pPartitaIVA VARCHAR(11), IN pNomeApplicazione VARCHAR(50),
    IN pNomeModulo VARCHAR(100), OUT pHasLicenza INT)
    SELECT COUNT(*) INTO pHasLicenza FROM (
        SELECT M.IdModulo FROM Clienti C
        INNER JOIN LicenzeClienti LC ON C.IdCliente = LC.IdCliente
        INNER JOIN LicenzeModuli LM ON LC.CodiceModulo = LM.CodiceModulo
        INNER JOIN Moduli M ON LM.IdModulo = M.IdModulo
        WHERE C.PartitaIVA = pPartitaIVA AND M.NomeApplicazione = pNomeApplicazione AND M.NomeModulo = pNomeModulo
            AND (YEAR(LC.DataPrimaAttivazione) <= YEAR(M.MinDataLicenza) OR M.MinDataLicenza IS NULL)
        UNION ALL
        SELECT M.IdModulo FROM Moduli M
        WHERE M.FlagLicenzaRichiesta = 0 AND M.NomeApplicazione = pNomeApplicazione AND M.NomeModulo = pNomeModulo
    ) L;
