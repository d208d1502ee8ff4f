-- Stand-in for the hosting panel's database, the rows of a 9.x panel (stubs/panel/setup loads them for
-- 9.x versions, after psa.sql): the administrator, who owns the clients alice and bob and a domain of
-- its own, and the reseller rita, with a domain on an exclusive address and a client carol with a domain.
INSERT INTO IP_Addresses VALUES (3, '192.0.2.30');
INSERT INTO ip_pool VALUES (10, 1, 'shared'), (11, 1, 'shared'), (11, 3, 'exclusive'), (12, 1, 'shared');
INSERT INTO clients (id, login, pname, pool_id, type, parent_id) VALUES (10, 'admin', 'Administrator', 10, 'admin', NULL),
  (11, 'rita', 'Rita Reseller', 11, 'reseller', 10), (12, 'carol', 'Carol Example', 12, 'client', 11);
UPDATE clients SET parent_id = 10 WHERE login IN ('alice', 'bob');
INSERT INTO domains VALUES (4, 'admin.example', 10, 4), (5, 'rita.example', 11, 5), (6, 'carol.example', 12, 6);
INSERT INTO dns_recs (dom_id, dns_zone_id, host, type, val) VALUES
  (4, 4, 'admin.example.', 'A', '192.0.2.10'), (5, 5, 'rita.example.', 'A', '192.0.2.30'), (6, 6, 'carol.example.', 'A', '192.0.2.10');
