-- Stand-in for the part of the appliance's database bpdb that elkcollect reads.
CREATE SCHEMA bp;
CREATE TABLE bp.target_replication_config (hostname text, asset_tag text);
INSERT INTO bp.target_replication_config VALUES ('dr-target', 'UEB0002');
-- So that PostgreSQL's statistics show a maintenance run.
VACUUM;
