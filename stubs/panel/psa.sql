-- Stand-in for the hosting panel's database: only the tables and columns that the agents and
-- the backup engine query, with sample data of two clients and three domains on two addresses.
-- A 9.x panel has more accounts: psa9.sql.
DROP TABLE IF EXISTS clients, domains, dns_recs, ip_pool, IP_Addresses;
CREATE TABLE IP_Addresses (id INT PRIMARY KEY, ip_address VARCHAR(15) NOT NULL);
CREATE TABLE ip_pool (id INT NOT NULL, ip_address_id INT NOT NULL, type ENUM('shared','exclusive') NOT NULL);
CREATE TABLE clients (id INT PRIMARY KEY, login VARCHAR(64) NOT NULL, pname VARCHAR(255), pool_id INT,
  type ENUM('admin','reseller','client') NOT NULL DEFAULT 'client', parent_id INT);
CREATE TABLE domains (id INT PRIMARY KEY, name VARCHAR(255) NOT NULL, cl_id INT NOT NULL, dns_zone_id INT);
CREATE TABLE dns_recs (id INT AUTO_INCREMENT PRIMARY KEY, dom_id INT, dns_zone_id INT, host VARCHAR(255), type VARCHAR(8), val VARCHAR(255));

INSERT INTO IP_Addresses VALUES (1, '192.0.2.10'), (2, '192.0.2.20');
INSERT INTO ip_pool VALUES (1, 1, 'shared'), (2, 1, 'shared'), (2, 2, 'exclusive');
INSERT INTO clients (id, login, pname, pool_id) VALUES (1, 'alice', 'Alice Example', 1), (2, 'bob', 'Bob Example', 2);
INSERT INTO domains VALUES (1, 'alpha.example', 1, 1), (2, 'beta.example', 1, 2), (3, 'gamma.example', 2, 3);
INSERT INTO dns_recs (dom_id, dns_zone_id, host, type, val) VALUES
  (1, 1, 'alpha.example.', 'A', '192.0.2.10'), (1, 1, 'alpha.example.', 'NS', 'ns.alpha.example.'),
  (2, 2, 'beta.example.', 'A', '192.0.2.10'),
  (3, 3, 'gamma.example.', 'A', '192.0.2.20'), (3, 3, 'www.gamma.example.', 'A', '192.0.2.20');
