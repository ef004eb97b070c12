-- PostgreSQL schema of the host's tables that the plug-in reads and writes, with a few invoices.
CREATE FUNCTION len(text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT length(rtrim($1)) $$;  -- T-SQL's LEN
CREATE TABLE devises (id integer PRIMARY KEY, nom varchar(10) NOT NULL);
CREATE TABLE cli (c_id varchar(10) PRIMARY KEY, c_nom varchar(40) NOT NULL);
CREATE TABLE pieds_v (
  id integer PRIMARY KEY, journal varchar(10) NOT NULL, piece integer NOT NULL, date date NOT NULL,
  type integer NOT NULL, id_cli varchar(10) NOT NULL REFERENCES cli, id_dev integer NOT NULL REFERENCES devises,
  tot_ttc_fb numeric(12,2) NOT NULL, cp_type varchar(3) NOT NULL DEFAULT '', cp_chassis varchar(20) NOT NULL DEFAULT '',
  cp_km varchar(10) NOT NULL DEFAULT '', cp_envoye char(1) NOT NULL DEFAULT '0');
INSERT INTO devises VALUES (1, 'EUR');
INSERT INTO cli VALUES ('C001', 'Garage Dupont'), ('C002', 'Auto Janssens');
INSERT INTO pieds_v VALUES
  (1, 'VEN', 101, '2026-11-03', 1, 'C001', 1, 18150.00, '', 'WVWZZZ1JZXW000001', '45210', '0'),
  (2, 'VEN', 102, '2026-11-04', 1, 'C002', 1, 9800.50, 'M1A', 'VF1BB05CF2', '', '0'),
  (3, 'VEN', 103, '2026-11-05', 1, 'C001', 1, 24300.00, 'N1B', '%WVWZZZ1JZXW00000345', '12000', '0'),
  (4, 'VEN', 104, '2026-11-06', 1, 'C002', 1, 15600.00, 'M1A', 'VF1RFB00067123456', '88000', '0'),
  (5, 'VEN', 105, '2026-11-07', 1, 'C001', 1, 31000.00, 'N1B', 'WDB9066331S123456', '152000', '2'),
  (6, 'VEN', 106, '2026-11-09', 1, 'C002', 1, 350.00, 'M1A', 'ZFA31200000123456', '5000', '0'),
  (7, 'VEN', 107, '2026-11-10', 1, 'C001', 1, 22000.00, 'M1A', 'TMBJJ7NE5J0123456', '61000', '7'),
  (8, 'NCV', 201, '2026-11-11', 2, 'C002', 1, 1200.00, '', '', '', '0');
