/* Quarantine store filters database (Filters/qss2filters.fdb). */
CREATE TABLE quarfilterstoreinfo (
  schemaversion INTEGER
)
/*end*/
CREATE TABLE quarfilterprops (
  fltid VARCHAR(255) CHARACTER SET ASCII NOT NULL PRIMARY KEY,
  fltdisplayname VARCHAR(900) CHARACTER SET UNICODE_FSS,
  fltsysflag SMALLINT DEFAULT 0,
  fltautprgflag SMALLINT DEFAULT 0,
  fltautprginterval INTEGER DEFAULT 0,
  fltrssflag SMALLINT DEFAULT 0,
  fltrssupdateinterval INTEGER DEFAULT 0,
  fltrssmaxitems INTEGER DEFAULT 0,
  fltrssprivguidflag SMALLINT DEFAULT 0,
  fltrssprivguid VARCHAR(255),
  fltdefstring BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  fltspamdefstring BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS
)
/*end*/
INSERT INTO quarfilterprops (fltid, fltdisplayname, fltsysflag, fltautprgflag, fltautprginterval, fltrssflag, fltrssupdateinterval, fltrssmaxitems, fltrssprivguidflag, fltrssprivguid, fltdefstring) VALUES ('allitems', 'All items', 1, 0, 0, 0, 0, 0, 0, '', '<xml></xml>')
/*end*/
INSERT INTO quarfilterprops (fltid, fltdisplayname, fltsysflag, fltautprgflag, fltautprginterval, fltrssflag, fltrssupdateinterval, fltrssmaxitems, fltrssprivguidflag, fltrssprivguid, fltdefstring) VALUES ('today', 'Today', 1, 0, 0, 0, 0, 0, 0, '', '<xml></xml>')
/*end*/
INSERT INTO quarfilterprops (fltid, fltdisplayname, fltsysflag, fltautprgflag, fltautprginterval, fltrssflag, fltrssupdateinterval, fltrssmaxitems, fltrssprivguidflag, fltrssprivguid, fltdefstring) VALUES ('yesterday', 'Yesterday', 1, 0, 0, 0, 0, 0, 0, '', '<xml></xml>')
/*end*/
INSERT INTO quarfilterprops (fltid, fltdisplayname, fltsysflag, fltautprgflag, fltautprginterval, fltrssflag, fltrssupdateinterval, fltrssmaxitems, fltrssprivguidflag, fltrssprivguid, fltdefstring) VALUES ('thisweek', 'This week', 1, 0, 0, 0, 0, 0, 0, '', '<xml></xml>')
/*end*/
INSERT INTO quarfilterstoreinfo (schemaversion) VALUES (5)
/*end*/
