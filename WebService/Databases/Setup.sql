-- CAMCENTRAL_SETUP (./Databases/Setup/CamSetupDB.db3): lookup ("anagrafica") tables of the Talrilix web service.
-- Read by DbManagerSetup through the named queries of FenriRio.DataAccess.config; the web service never writes here.
-- Built with: sqlite3 -bail CamSetupDB.db3 < Setup.sql
--
-- Conventions:
--  * timestamps are TEXT 'YYYY-MM-DD HH:MM:SS', local time;
--  * device/slave types are the codes the devices send in their configuration frame
--    (4 characters for a device, 3 for a slave; names as in MqttDigitalTask.GetNomeTipoDispSlave);
--  * ID_RAPPRESENTAZIONE: 1 = string (Utils.VAR_ID_RAPPRESENTAZIONE_STRING), 2 = number, 3 = bit mask;
--  * profile levels: a higher ID is a more privileged profile (3 = administrator).

PRAGMA foreign_keys = OFF;
BEGIN TRANSACTION;

CREATE TABLE ANAG_TIPI_DISPOSITIVI_O_SLAVE (
	ID                       TEXT    NOT NULL PRIMARY KEY,
	DESCRIZIONE              TEXT,
	FLAG_DISPOSITIVO         INTEGER NOT NULL DEFAULT 0,
	URL                      TEXT,
	TIPO_CONFIGURAZIONE      TEXT,
	SEC_TIMEOUT_CONNESSIONE  INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE ANAG_SOTTOTIPI_DISPOSITIVI_O_SLAVE (
	ID_TIPO       TEXT    NOT NULL,
	ID_SOTTOTIPO  INTEGER NOT NULL,
	DESCRIZIONE   TEXT,
	PRIMARY KEY (ID_TIPO, ID_SOTTOTIPO)
);

CREATE TABLE ANAG_ALLARMI (
	ID_TIPO_DISPOSITIVO_O_SLAVE  TEXT    NOT NULL,
	ID_ALLARME                   INTEGER NOT NULL,
	DESCRIZIONE                  TEXT,
	GRAVITA                      INTEGER NOT NULL DEFAULT 0,
	MASK_SOTTOTIPI               INTEGER,
	PRIMARY KEY (ID_TIPO_DISPOSITIVO_O_SLAVE, ID_ALLARME)
);

CREATE TABLE ANAG_STATI_OPERATIVI (
	ID_TIPO_DISPOSITIVO_O_SLAVE  TEXT NOT NULL,
	ID_STATO_OPERATIVO           TEXT NOT NULL,
	DESCRIZIONE                  TEXT,
	PRIMARY KEY (ID_TIPO_DISPOSITIVO_O_SLAVE, ID_STATO_OPERATIVO)
);

CREATE TABLE ANAG_VARIABILI (
	ID_TIPO_DISPOSITIVO_O_SLAVE  TEXT    NOT NULL,
	ID_VARIABILE                 INTEGER NOT NULL,
	DESCRIZIONE                  TEXT,
	UNITA_MISURA                 TEXT,
	ID_RAPPRESENTAZIONE          INTEGER NOT NULL,
	FATTORE_DIVISIONE            INTEGER NOT NULL DEFAULT 1,
	NUMERO_DECIMALI              INTEGER NOT NULL DEFAULT 0,
	LIVELLO_PROFILO              INTEGER NOT NULL DEFAULT 1,
	ORDINE_VISUALIZZAZIONE       INTEGER NOT NULL DEFAULT 0,
	MOD_VISUALIZZAZIONE          INTEGER NOT NULL DEFAULT 0,
	VAL_MIN                      INTEGER,
	VAL_MAX                      INTEGER,
	FLAG_INVIO_MQTT              INTEGER NOT NULL DEFAULT 0,
	ID_CATEGORIA                 INTEGER,
	MASK_SOTTOTIPI               INTEGER,
	ID_PARAMETRO_CONDIZIONANTE   INTEGER,
	PRIMARY KEY (ID_TIPO_DISPOSITIVO_O_SLAVE, ID_VARIABILE)
);

CREATE TABLE ANAG_COMANDI (
	ID_TIPO_DISPOSITIVO  TEXT    NOT NULL,
	ID_COMANDO           TEXT    NOT NULL,
	DESCRIZIONE          TEXT,
	HELP                 TEXT,
	FLAG_IN_MANUALE      INTEGER NOT NULL DEFAULT 0,
	ID_TIPO_SLAVE        TEXT,
	ID_VARIABILE         INTEGER,
	PRIMARY KEY (ID_TIPO_DISPOSITIVO, ID_COMANDO)
);

CREATE TABLE ANAG_LIVELLI_PROFILI (
	ID           INTEGER NOT NULL PRIMARY KEY,
	DESCRIZIONE  TEXT
);

CREATE TABLE ANAG_ESITI_COMANDI (
	COD          TEXT NOT NULL PRIMARY KEY,
	DESCRIZIONE  TEXT
);

CREATE TABLE ANAG_PARAMETRI_SETUP (
	ID_TIPO_DISPOSITIVO_O_SLAVE  TEXT    NOT NULL,
	ID_PARAMETRO_SETUP           INTEGER NOT NULL,
	DESCRIZIONE                  TEXT,
	HELP                         TEXT,
	UNITA_MISURA                 TEXT,
	NASCONDI_MIN_MAX             INTEGER,
	ID_RAPPRESENTAZIONE          INTEGER NOT NULL,
	FATTORE_DIVISIONE            INTEGER NOT NULL DEFAULT 1,
	NUMERO_DECIMALI              INTEGER NOT NULL DEFAULT 0,
	LIVELLO_PROFILO              INTEGER NOT NULL DEFAULT 1,
	ORDINE_VISUALIZZAZIONE       INTEGER NOT NULL DEFAULT 0,
	VAL_MIN                      INTEGER,
	VAL_MAX                      INTEGER,
	CAMPI_BITMASK                TEXT,
	ID_CATEGORIA                 INTEGER,
	PRIMARY KEY (ID_TIPO_DISPOSITIVO_O_SLAVE, ID_PARAMETRO_SETUP)
);

CREATE TABLE ANAG_UNITA_MISURA (
	ID               INTEGER NOT NULL PRIMARY KEY,
	NOME             TEXT,
	SIGLA            TEXT,
	NUMERO_DECIMALI  INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE ANAG_CATEGORIE (
	ID                       INTEGER NOT NULL PRIMARY KEY,
	DESCRIZIONE              TEXT,
	ID_UNITA_MISURA_DEFAULT  INTEGER NOT NULL
);

CREATE TABLE ASSOC_CATEGORIE_UNITA_MISURA (
	ID_CATEGORIA     INTEGER NOT NULL,
	ID_UNITA_MISURA  INTEGER NOT NULL,
	PRIMARY KEY (ID_CATEGORIA, ID_UNITA_MISURA)
);

CREATE TABLE ANAG_VALORI_PARAMETRI_CONDIZIONANTI (
	ID_TIPO_DISPOSITIVO_O_SLAVE  TEXT    NOT NULL,
	ID_PARAMETRO                 INTEGER NOT NULL,
	VALORE_PARAMETRO             INTEGER NOT NULL,
	FATTORE_DIVISIONE            INTEGER NOT NULL DEFAULT 1,
	NUMERO_DECIMALI              INTEGER NOT NULL DEFAULT 0,
	UNITA_MISURA                 TEXT,
	VAL_MIN                      INTEGER,
	VAL_MAX                      INTEGER,
	PRIMARY KEY (ID_TIPO_DISPOSITIVO_O_SLAVE, ID_PARAMETRO, VALORE_PARAMETRO)
);

CREATE TABLE VERSIONI_DB (
	VERSIONE_DB  TEXT NOT NULL PRIMARY KEY,
	TS           TEXT,
	DESCRIZIONE  TEXT
);

-- ---------------------------------------------------------------------------------------------------------------
-- Seed
-- ---------------------------------------------------------------------------------------------------------------

-- Device types (FLAG_DISPOSITIVO = 1) and slave types (FLAG_DISPOSITIVO = 0)
INSERT INTO ANAG_TIPI_DISPOSITIVI_O_SLAVE (ID, DESCRIZIONE, FLAG_DISPOSITIVO, URL, TIPO_CONFIGURAZIONE, SEC_TIMEOUT_CONNESSIONE) VALUES
	('RegP', 'Series PR1',           1, NULL, 'RegP', 60),
	('Drcs', 'Drive',                1, NULL, 'Drcs', 60),
	('DSer', 'Multipolar Series D',  1, NULL, 'DSer', 60),
	('Mon',  'Single Pilot',         0, NULL, 'Mon',  0),
	('Bis',  'Double pilot',         0, NULL, 'Bis',  0);

INSERT INTO ANAG_SOTTOTIPI_DISPOSITIVI_O_SLAVE (ID_TIPO, ID_SOTTOTIPO, DESCRIZIONE) VALUES
	('RegP', 0, 'Standard'),
	('RegP', 1, 'Alta pressione'),
	('Mon',  0, 'Standard'),
	('Mon',  1, 'Con sensore di posizione'),
	('Bis',  0, 'Standard');

-- Alarm ids: position of the bit in the status frame's alarm field, lowest bit = alarm 1 (as DbTask decodes it)
INSERT INTO ANAG_ALLARMI (ID_TIPO_DISPOSITIVO_O_SLAVE, ID_ALLARME, DESCRIZIONE, GRAVITA, MASK_SOTTOTIPI) VALUES
	('RegP', 1, 'Tensione di alimentazione bassa',   2, NULL),
	('RegP', 2, 'Errore comunicazione con slave',    3, NULL),
	('RegP', 3, 'Temperatura scheda elevata',        1, NULL),
	('Mon',  1, 'Pressione fuori soglia',            2, NULL),
	('Mon',  2, 'Bobina interrotta',                 3, NULL),
	('Mon',  3, 'Sensore di posizione guasto',       2, 2),
	('Mon',  4, 'Manutenzione richiesta',            1, NULL),
	('Bis',  1, 'Pressione A fuori soglia',          2, NULL),
	('Bis',  2, 'Pressione B fuori soglia',          2, NULL),
	('Bis',  3, 'Bobina interrotta',                 3, NULL);

INSERT INTO ANAG_STATI_OPERATIVI (ID_TIPO_DISPOSITIVO_O_SLAVE, ID_STATO_OPERATIVO, DESCRIZIONE) VALUES
	('RegP', '0', 'Inizializzazione'),
	('RegP', '1', 'In funzione'),
	('RegP', '2', 'In allarme'),
	('Mon',  '0', 'Fermo'),
	('Mon',  '1', 'In regolazione'),
	('Mon',  '2', 'In manuale'),
	('Mon',  '3', 'In allarme'),
	('Bis',  '0', 'Fermo'),
	('Bis',  '1', 'In regolazione'),
	('Bis',  '2', 'In allarme');

INSERT INTO ANAG_UNITA_MISURA (ID, NOME, SIGLA, NUMERO_DECIMALI) VALUES
	(1, 'Bar',                'bar', 2),
	(2, 'Pound per sq. inch', 'psi', 1),
	(3, 'Grado Celsius',      '°C',  1),
	(4, 'Grado Fahrenheit',   '°F',  1),
	(5, 'Secondo',            's',   0),
	(6, 'Millisecondo',       'ms',  0);

INSERT INTO ANAG_CATEGORIE (ID, DESCRIZIONE, ID_UNITA_MISURA_DEFAULT) VALUES
	(1, 'Pressione',   1),
	(2, 'Temperatura', 3),
	(3, 'Tempo',       5);

INSERT INTO ASSOC_CATEGORIE_UNITA_MISURA (ID_CATEGORIA, ID_UNITA_MISURA) VALUES
	(1, 1), (1, 2),
	(2, 3), (2, 4),
	(3, 5), (3, 6);

-- Process variables; FLAG_INVIO_MQTT = 1: published by the MQTT customer task (MqttOn 1)
INSERT INTO ANAG_VARIABILI (ID_TIPO_DISPOSITIVO_O_SLAVE, ID_VARIABILE, DESCRIZIONE, UNITA_MISURA, ID_RAPPRESENTAZIONE, FATTORE_DIVISIONE,
	NUMERO_DECIMALI, LIVELLO_PROFILO, ORDINE_VISUALIZZAZIONE, MOD_VISUALIZZAZIONE, VAL_MIN, VAL_MAX, FLAG_INVIO_MQTT, ID_CATEGORIA,
	MASK_SOTTOTIPI, ID_PARAMETRO_CONDIZIONANTE) VALUES
	('RegP', 1, 'Pressione di alimentazione', 'bar', 2, 100, 2, 1, 1, 0, 0, 1600, 1, 1,    NULL, NULL),
	('RegP', 2, 'Temperatura scheda',         '°C',  2, 10,  1, 2, 2, 0, -400, 1250, 0, 2, NULL, NULL),
	('RegP', 3, 'Versione firmware',          NULL,  1, 1,   0, 1, 3, 0, NULL, NULL, 1, NULL, NULL, NULL),
	('Mon',  1, 'Pressione di uscita',        'bar', 2, 100, 2, 1, 1, 0, 0, 1000, 1, 1,    NULL, 1),
	('Mon',  2, 'Numero cicli',               NULL,  2, 1,   0, 1, 2, 0, NULL, NULL, 1, NULL, NULL, NULL),
	('Mon',  3, 'Stato valvola',              NULL,  1, 1,   0, 1, 3, 0, NULL, NULL, 0, NULL, NULL, NULL),
	('Mon',  4, 'Temperatura bobina',         '°C',  2, 10,  1, 2, 4, 0, -400, 1500, 0, 2, NULL, NULL),
	('Bis',  1, 'Pressione di uscita A',      'bar', 2, 100, 2, 1, 1, 0, 0, 1000, 1, 1,    NULL, NULL),
	('Bis',  2, 'Pressione di uscita B',      'bar', 2, 100, 2, 1, 2, 0, 0, 1000, 1, 1,    NULL, NULL),
	('Bis',  3, 'Numero cicli',               NULL,  2, 1,   0, 1, 3, 0, NULL, NULL, 0, NULL, NULL, NULL);

INSERT INTO ANAG_COMANDI (ID_TIPO_DISPOSITIVO, ID_COMANDO, DESCRIZIONE, HELP, FLAG_IN_MANUALE, ID_TIPO_SLAVE, ID_VARIABILE) VALUES
	('RegP', 'RST', 'Reset dispositivo',        'Riavvia il dispositivo',                            0, NULL,  NULL),
	('RegP', 'RAL', 'Reset allarmi',            'Azzera gli allarmi memorizzati',                    0, NULL,  NULL),
	('RegP', 'APV', 'Apertura valvola',         'Apre la valvola indicata (solo in manuale)',        1, 'Mon', 3),
	('RegP', 'CHV', 'Chiusura valvola',         'Chiude la valvola indicata (solo in manuale)',      1, 'Mon', 3),
	('RegP', 'RCC', 'Reset contatore cicli',    'Azzera il numero di cicli dello slave indicato',    0, 'Mon', 2),
	('Drcs', 'RST', 'Reset drive',              'Riavvia il drive',                                  0, NULL,  NULL);

INSERT INTO ANAG_LIVELLI_PROFILI (ID, DESCRIZIONE) VALUES
	(1, 'Operatore'),
	(2, 'Manutentore'),
	(3, 'Amministratore');

INSERT INTO ANAG_ESITI_COMANDI (COD, DESCRIZIONE) VALUES
	('0', 'Comando eseguito'),
	('1', 'Comando non eseguito'),
	('2', 'Comando sconosciuto'),
	('3', 'Parametri del comando non validi'),
	('4', 'Comando non ammesso nello stato attuale');

INSERT INTO ANAG_PARAMETRI_SETUP (ID_TIPO_DISPOSITIVO_O_SLAVE, ID_PARAMETRO_SETUP, DESCRIZIONE, HELP, UNITA_MISURA, NASCONDI_MIN_MAX,
	ID_RAPPRESENTAZIONE, FATTORE_DIVISIONE, NUMERO_DECIMALI, LIVELLO_PROFILO, ORDINE_VISUALIZZAZIONE, VAL_MIN, VAL_MAX, CAMPI_BITMASK,
	ID_CATEGORIA) VALUES
	('RegP', 1,  'Periodo invio variabili',     'Intervallo tra due invii delle variabili di processo', 's',   0, 2, 1,   0, 2, 1, 1, 3600, NULL, 3),
	('RegP', 2,  'Abilitazioni',                'Funzioni abilitate',                                   NULL,  1, 3, 1,   0, 3, 2, NULL, NULL, 'Allarmi;Log;Modo manuale', NULL),
	('RegP', 99, 'Timeout connessione',         'Secondi senza dati dopo i quali il dispositivo e'' considerato disconnesso', 's', 0, 2, 1, 0, 3, 3, 10, 3600, NULL, 3),
	('Mon',  1,  'Unita'' di pressione',         '0 = bar, 1 = psi',                                     NULL,  1, 2, 1,   0, 2, 1, 0, 1, NULL, NULL),
	('Mon',  2,  'Pressione di set-point',      'Pressione di uscita richiesta',                        'bar', 0, 2, 100, 2, 1, 2, 0, 1000, NULL, 1),
	('Mon',  3,  'Tempo di rampa',              'Durata della rampa di pressione',                      'ms',  0, 2, 1,   0, 2, 3, 0, 10000, NULL, 3),
	('Bis',  1,  'Pressione di set-point A',    'Pressione di uscita A richiesta',                      'bar', 0, 2, 100, 2, 1, 1, 0, 1000, NULL, 1),
	('Bis',  2,  'Pressione di set-point B',    'Pressione di uscita B richiesta',                      'bar', 0, 2, 100, 2, 1, 2, 0, 1000, NULL, 1);

-- Mon parameter 1 (pressure unit) decides how Mon variable 1 is shown
INSERT INTO ANAG_VALORI_PARAMETRI_CONDIZIONANTI (ID_TIPO_DISPOSITIVO_O_SLAVE, ID_PARAMETRO, VALORE_PARAMETRO, FATTORE_DIVISIONE, NUMERO_DECIMALI,
	UNITA_MISURA, VAL_MIN, VAL_MAX) VALUES
	('Mon', 1, 0, 100, 2, 'bar', 0, 1000),
	('Mon', 1, 1, 10,  1, 'psi', 0, 1450);

INSERT INTO VERSIONI_DB (VERSIONE_DB, TS, DESCRIZIONE) VALUES
	('01.00.00.00', '2022-06-09 15:15:00', 'Prima versione DALVERIA_Setup');

COMMIT;
