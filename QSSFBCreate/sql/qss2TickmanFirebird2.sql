/* Quarantine store ticket manager database (TicketMan/qss2tickman.fdb). */
CREATE TABLE quarticketstoreinfo (
  schemaversion INTEGER
)
/*end*/
CREATE TABLE quarticketmanager (
  tick_id VARCHAR(255) CHARACTER SET ASCII NOT NULL PRIMARY KEY,
  tick_itemid VARCHAR(255),
  tick_key VARCHAR(255),
  tick_ttl INTEGER,
  tick_aqsstime INTEGER
)
/*end*/
INSERT INTO quarticketstoreinfo (schemaversion) VALUES (1)
/*end*/
