INSERT INTO evmeria_regulator_settings (name, value) VALUES ('SecurityProtocol', 'Tls12');
