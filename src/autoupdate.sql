-- Tabellen der Autoupdate-Bibliothek (SQL Server)
CREATE TABLE autoupdate_parameter (
    applikation nvarchar(50) NOT NULL,
    updateart nvarchar(50) NOT NULL,
    download_version nvarchar(50) NULL,
    install_version nvarchar(50) NULL,
    installation_aktiv bit NOT NULL,
    installation_aktiv_seit datetime NULL,
    automatischer_update bit NOT NULL,
    automatische_installation bit NOT NULL,
    periodizitaet int NOT NULL,
    status int NOT NULL,
    letzter_update datetime NULL,
    letzter_autoupdate datetime NULL,
    PRIMARY KEY (applikation, updateart)
);

CREATE TABLE autoupdate_log (
    [timestamp] datetime NOT NULL,
    sltr_id int NOT NULL,
    identifikation nvarchar(255) NULL,
    kommunikation nvarchar(255) NULL,
    download nvarchar(1000) NULL,
    applikation nvarchar(50) NOT NULL,
    updateart nvarchar(50) NOT NULL,
    version_alt nvarchar(50) NULL,
    version_neu nvarchar(50) NULL,
    status_id int NOT NULL,
    fehlermeldung nvarchar(4000) NULL,
    installation bit NOT NULL,
    sendfeedback bit NOT NULL
);
