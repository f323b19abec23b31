DROP TABLE IF EXISTS evmeria_regulator_settings;
CREATE TABLE evmeria_regulator_settings (name text PRIMARY KEY, value text NOT NULL);
