-- CAMCENTRAL_STATOIMPIANTO (./Databases/StatoImpianto/CamStatoImpiantoDB.db3): plant state of the Talrilix web service
-- (users, machines, devices and slaves, their live "RT_" data, commands, setup parameters, locks, configurations).
-- Written and read by DbManagerStatoImpianto through the named queries of FenriRio.DataAccess.config.
-- Built with: sqlite3 -bail CamStatoImpiantoDB.db3 < StatoImpianto.sql
--
-- Conventions:
--  * timestamps (TS_*) are TEXT 'YYYY-MM-DD HH:MM:SS', local time: the queries turn the Unix seconds the
--    controllers pass into it with datetime(x, 'unixepoch', 'localtime'); DateTime values (device clone import)
--    are stored as Microsoft.Data.Sqlite writes them ('yyyy-MM-dd HH:mm:ss[.fffffff]');
--  * ID_SLAVE 0 is the device itself (Utils.MASTER_SLAVE_ID): RT rows may carry it, SLAVES never does,
--    so the RT tables have no foreign key to SLAVES;
--  * TIPO_DISPOSITIVO / TIPO_SLAVE, ID_VARIABILE, ID_ALLARME, ID_PARAMETRO, ID_COMANDO, COD_ESITO, ID_LIVELLO_PROFILO
--    refer to the lookups of the Setup database (CamSetupDB.db3).

PRAGMA foreign_keys = OFF;
BEGIN TRANSACTION;

CREATE TABLE UTENTI (
	ID                         INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
	USERNAME                   TEXT    NOT NULL UNIQUE,
	PASSWORD                   TEXT,                        -- lower-case hex MD5 of the password
	NOME                       TEXT    NOT NULL DEFAULT '',
	COGNOME                    TEXT    NOT NULL DEFAULT '',
	EMAIL                      TEXT    NOT NULL DEFAULT '',
	ID_LIVELLO_PROFILO         INTEGER NOT NULL,
	FLAG_GEST_ANAGRAFICHE      INTEGER NOT NULL DEFAULT 0,
	FLAG_GEST_COMANDI          INTEGER NOT NULL DEFAULT 0,
	FLAG_GEST_PARAMETRI_SETUP  INTEGER NOT NULL DEFAULT 0,
	FLAG_DISABILITATO          INTEGER NOT NULL DEFAULT 0,
	COD_INTEGRITA              TEXT                         -- MD5(USERNAME||PASSWORD||ID_LIVELLO_PROFILO||flags..||FLAG_DISABILITATO)
);

CREATE TABLE ASSOC_UTENTI_CATEGORIE_UNITAMISURA (
	ID_UTENTE        INTEGER NOT NULL,
	ID_CATEGORIA     INTEGER NOT NULL,
	ID_UNITA_MISURA  INTEGER NOT NULL,
	PRIMARY KEY (ID_UTENTE, ID_CATEGORIA)
);

CREATE TABLE MACCHINE (
	ID             INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
	DESCRIZIONE    TEXT,                                    -- the machine's name (MQTT topic suffix)
	PROGRESSIVO    INTEGER NOT NULL DEFAULT 0,
	ID_IMPIANTO    INTEGER NOT NULL DEFAULT 0,
	FLAG_DISMESSO  INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE DISPOSITIVI (
	MATRICOLA_DISPOSITIVO    TEXT    NOT NULL PRIMARY KEY,
	NOME                     TEXT,
	TIPO_DISPOSITIVO         TEXT    NOT NULL,
	ID_MACCHINA              INTEGER NOT NULL DEFAULT 0,
	PROGRESSIVO              INTEGER NOT NULL DEFAULT 0,
	TS_PRIMA_CONNESSIONE     TEXT,
	TS_ULTIMO_AGGIORNAMENTO  TEXT,
	STATO_DIAGNOSTICO        INTEGER,
	MACROSTATO               INTEGER,
	STATO_OPERATIVO          TEXT,
	TS_INVIO_STATO           TEXT,
	TS_RICEZIONE_STATO       TEXT,
	FLAG_DISCONNESSO         INTEGER NOT NULL DEFAULT 0,
	FLAG_DISABILITATO        INTEGER NOT NULL DEFAULT 0,
	FLAG_DISMESSO            INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE SLAVES (
	MATRICOLA_DISPOSITIVO    TEXT    NOT NULL,
	ID_SLAVE                 INTEGER NOT NULL,
	TIPO_SLAVE               TEXT,
	TS_ULTIMO_AGGIORNAMENTO  TEXT,
	NOME_SLAVE               TEXT,
	PRIMARY KEY (MATRICOLA_DISPOSITIVO, ID_SLAVE)
);

-- Subtype and firmware of the device (ID_SLAVE 0) and of its slaves, read by SelSlaveInfoTipo
-- (configuration compatibility). Nothing in the service writes it yet.
CREATE TABLE SLAVES_INFO (
	MATRICOLA_DISPOSITIVO  TEXT    NOT NULL,
	ID_SLAVE               INTEGER NOT NULL,
	SOTTOTIPO_SLAVE        INTEGER NOT NULL DEFAULT 0,
	FIRMWARE               TEXT,
	PRIMARY KEY (MATRICOLA_DISPOSITIVO, ID_SLAVE)
);

CREATE TABLE RT_STATI_OPERATIVI_SLAVES (
	MATRICOLA_DISPOSITIVO  TEXT    NOT NULL,
	ID_SLAVE               INTEGER NOT NULL,
	MACROSTATO             INTEGER,
	STATO_OPERATIVO        TEXT,
	TS_INVIO               TEXT,
	TS_RICEZIONE           TEXT,
	PRIMARY KEY (MATRICOLA_DISPOSITIVO, ID_SLAVE)
);

CREATE TABLE RT_VARIABILI (
	MATRICOLA_DISPOSITIVO  TEXT    NOT NULL,
	ID_SLAVE               INTEGER NOT NULL,
	ID_VARIABILE           INTEGER NOT NULL,
	VALORE_VARIABILE       TEXT,
	TS_INVIO               TEXT,
	TS_RICEZIONE           TEXT,
	PRIMARY KEY (MATRICOLA_DISPOSITIVO, ID_SLAVE, ID_VARIABILE)
);

-- Active alarms only: a row exists while the alarm is on
CREATE TABLE RT_ALLARMI (
	MATRICOLA_DISPOSITIVO    TEXT    NOT NULL,
	ID_SLAVE                 INTEGER NOT NULL,
	ID_ALLARME               INTEGER NOT NULL,
	TS_INVIO_INSORGENZA      TEXT,
	TS_RICEZIONE_INSORGENZA  TEXT,
	PRIMARY KEY (MATRICOLA_DISPOSITIVO, ID_SLAVE, ID_ALLARME)
);

-- VALORE_PARAMETRO/TS_RICEZIONE: value echoed by the device; VALORE_SETUP/TS_SETUP: value requested by a user
CREATE TABLE RT_PARAMETRI_SETUP (
	MATRICOLA_DISPOSITIVO  TEXT    NOT NULL,
	ID_SLAVE               INTEGER NOT NULL,
	ID_PARAMETRO           INTEGER NOT NULL,
	VALORE_PARAMETRO       TEXT,
	TS_RICEZIONE           TEXT,
	VALORE_SETUP           TEXT,
	TS_SETUP               TEXT,
	PRIMARY KEY (MATRICOLA_DISPOSITIVO, ID_SLAVE, ID_PARAMETRO)
);

-- One row per command sent; PROGR_COMANDO is the gateway's progressive number, which wraps around,
-- so the acknowledgement goes to the latest row of that device and number
CREATE TABLE RT_COMANDI (
	ID                     INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
	PROGR_COMANDO          INTEGER NOT NULL,
	MATRICOLA_DISPOSITIVO  TEXT    NOT NULL,
	ID_COMANDO             TEXT    NOT NULL,
	ID_SLAVE               INTEGER NOT NULL,
	PARAM_1                TEXT,
	PARAM_2                TEXT,
	PARAM_3                TEXT,
	PARAM_4                TEXT,
	PARAM_5                TEXT,
	ID_UTENTE              INTEGER NOT NULL,
	COD_ESITO              TEXT,
	TS_INVIO               TEXT,
	TS_ACK                 TEXT
);
CREATE INDEX IX_RT_COMANDI_DISP_PROGR ON RT_COMANDI (MATRICOLA_DISPOSITIVO, PROGR_COMANDO);

-- Who is managing a device from the web client; expires DEVICE_LOCK_MAX_SECS (120 s) after TS_KEEPALIVE
CREATE TABLE RT_LOCK_DISPOSITIVI (
	MATRICOLA_DISPOSITIVO  TEXT    NOT NULL PRIMARY KEY,
	ID_UTENTE              INTEGER NOT NULL,
	TS_KEEPALIVE           TEXT    NOT NULL
);

CREATE TABLE CONFIGURAZIONI (
	ID                              INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
	NOME                            TEXT    NOT NULL,
	DESCRIZIONE                     TEXT,
	TIPO_DISPOSITIVO                TEXT    NOT NULL,
	SOTTOTIPO_DISPOSITIVO           INTEGER NOT NULL DEFAULT 0,
	FIRMWARE                        TEXT    NOT NULL,
	TS_CREAZIONE                    TEXT    NOT NULL,
	ID_UTENTE_CREAZIONE             INTEGER NOT NULL,
	TS_ULTIMO_AGGIORNAMENTO         TEXT    NOT NULL,
	ID_UTENTE_ULTIMO_AGGIORNAMENTO  INTEGER NOT NULL,
	JSON_CONFIGURAZIONE             TEXT    NOT NULL
);

-- ---------------------------------------------------------------------------------------------------------------
-- Seed
-- ---------------------------------------------------------------------------------------------------------------

-- Administrator. Login: username "admin", password "admin".
-- PASSWORD      = md5('admin')                                  (Utils.MD5Hash: lower-case hex of the ASCII bytes)
-- COD_INTEGRITA = md5('admin' || PASSWORD || '3' || '1' || '1' || '1' || '0')
--                 (USERNAME, PASSWORD, ID_LIVELLO_PROFILO, FLAG_GEST_ANAGRAFICHE, FLAG_GEST_COMANDI,
--                  FLAG_GEST_PARAMETRI_SETUP, FLAG_DISABILITATO, as LoginController checks it)
INSERT INTO UTENTI (ID, USERNAME, PASSWORD, NOME, COGNOME, EMAIL, ID_LIVELLO_PROFILO, FLAG_GEST_ANAGRAFICHE, FLAG_GEST_COMANDI,
	FLAG_GEST_PARAMETRI_SETUP, FLAG_DISABILITATO, COD_INTEGRITA) VALUES
	(1, 'admin', '21232f297a57a5a743894a0e4a801fc3', 'Amministratore', '', '', 3, 1, 1, 1, 0, '87125f8e83649998d350d7902105fa59');

-- Machine 0: where every device is placed when it first connects (Utils.DEF_ID_MACCHINA)
INSERT INTO MACCHINE (ID, DESCRIZIONE, PROGRESSIVO, ID_IMPIANTO, FLAG_DISMESSO) VALUES
	(0, 'Default', 0, 0, 0);

COMMIT;
