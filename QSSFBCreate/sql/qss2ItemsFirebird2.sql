/* Quarantine store items database (MetaData/qss2items.fdb). Statements end with the end marker; no line comments. */
CREATE TABLE quaritemstoreinfo (
  schemaversion INTEGER
)
/*end*/
CREATE TABLE quaritems (
  itemid VARCHAR(255) CHARACTER SET ASCII NOT NULL PRIMARY KEY,
  itempropsid VARCHAR(255),
  itemrawbagfile VARCHAR(255),
  itemrawdatafile VARCHAR(255),
  itemrawdataencodetype INTEGER
)
/*end*/
CREATE TABLE quaritemprops (
  itemid VARCHAR(255) CHARACTER SET ASCII NOT NULL PRIMARY KEY,
  itempropsid VARCHAR(255),
  itemidshort INTEGER,
  itemservername VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemsubject VARCHAR(5000) CHARACTER SET UNICODE_FSS,
  itemtopthreaterror VARCHAR(5000) CHARACTER SET UNICODE_FSS,
  itemdisplaysrcaddr BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemdisplaydstaddr BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemdeliverytime TIMESTAMP,
  itemdeliverydatepart TIMESTAMP,
  itemdeliverytimepart TIMESTAMP,
  itemsourceclassid INTEGER,
  itemsourceid INTEGER,
  itemmultiparttype INTEGER,
  itempartcount INTEGER,
  itemtopthreatparentpluginid INTEGER,
  itemtopthreatpluginid INTEGER,
  itemquarstoretime INTEGER,
  itemthreatreport BLOB SUB_TYPE 0
)
/*end*/
CREATE TABLE quaritemparts (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  partid VARCHAR(255),
  partindex INTEGER,
  partcontentcodepage INTEGER,
  partcontentlength INTEGER,
  partcontenttype VARCHAR(50) CHARACTER SET UNICODE_FSS,
  partencoding VARCHAR(50),
  partdisplayname VARCHAR(255) CHARACTER SET UNICODE_FSS,
  partfilename VARCHAR(255) CHARACTER SET UNICODE_FSS,
  partrawdatafile VARCHAR(255) CHARACTER SET UNICODE_FSS
)
/*end*/
CREATE TABLE quaritemthreatparts (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  partid VARCHAR(255),
  parttopthreatpluginid INTEGER,
  parttopthreatdetail VARCHAR(5000) CHARACTER SET UNICODE_FSS
)
/*end*/
CREATE TABLE quaritemthreats (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  partid VARCHAR(255),
  threatid VARCHAR(255),
  threatparentpluginid INTEGER,
  threatpluginid INTEGER,
  threatpriority INTEGER,
  threatdetail VARCHAR(5000) CHARACTER SET UNICODE_FSS,
  threaterror VARCHAR(5000) CHARACTER SET UNICODE_FSS
)
/*end*/
CREATE TABLE quardiscardqueue (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  itempropsid VARCHAR(255),
  itemrawbagfile VARCHAR(255),
  itemrawdatafile VARCHAR(255)
)
/*end*/
CREATE TABLE quarstoreclock (
  quarstoretime INTEGER
)
/*end*/
CREATE TABLE quarfiltersinfo (
  keyf VARCHAR(255),
  valuef BLOB SUB_TYPE TEXT
)
/*end*/
CREATE TABLE servernames (
  servername VARCHAR(255) CHARACTER SET UNICODE_FSS
)
/*end*/
CREATE TABLE msecitemprops (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  itempropsid VARCHAR(255),
  itemdatabasename VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemmailboxname VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemfoldername VARCHAR(2000) CHARACTER SET UNICODE_FSS,
  itemurlname VARCHAR(2000) CHARACTER SET UNICODE_FSS,
  itemsendername VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemsenderaddrtype VARCHAR(50) CHARACTER SET UNICODE_FSS,
  itemsenderemailaddress VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemsentrepresentingname VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemsentrepresentingaddrtype VARCHAR(50) CHARACTER SET UNICODE_FSS,
  itemsentrepresentingemailaddres VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemreceivedbyname VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemreceivedbyaddrtype VARCHAR(50) CHARACTER SET UNICODE_FSS,
  itemreceivedbyemailaddress VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemdisplayto BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemaddrto BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemdisplaycc BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemaddrcc BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemsenderorig BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemrecipientorig BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemsubmittime TIMESTAMP,
  itemsubmitdatepart TIMESTAMP,
  itemsubmittimepart TIMESTAMP,
  itemscanresult INTEGER,
  itemscandirection INTEGER
)
/*end*/
CREATE TABLE msecitemthreats (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  threatid VARCHAR(255),
  threatinfringedruleid VARCHAR(255)
)
/*end*/
CREATE TABLE msecitemparts (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  partid VARCHAR(255),
  partrendering BLOB SUB_TYPE 0
)
/*end*/
CREATE INDEX ix_quaritemparts_itemid ON quaritemparts (itemid)
/*end*/
CREATE INDEX ix_quaritemthreatparts_itemid ON quaritemthreatparts (itemid)
/*end*/
CREATE INDEX ix_quaritemthreats_itemid ON quaritemthreats (itemid)
/*end*/
CREATE INDEX ix_msecitemprops_itemid ON msecitemprops (itemid)
/*end*/
CREATE INDEX ix_msecitemthreats_itemid ON msecitemthreats (itemid)
/*end*/
CREATE INDEX ix_msecitemparts_itemid ON msecitemparts (itemid)
/*end*/
CREATE VIEW quarfilenames (itemid, itemfilename) AS
  SELECT itemid, itemrawdatafile FROM quaritems
/*end*/
CREATE GENERATOR itemidshort
/*end*/
CREATE PROCEDURE insertitem (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  itempropsid VARCHAR(255),
  itemrawbagfile VARCHAR(255),
  itemrawdatafile VARCHAR(255),
  itemrawdataencodetype INTEGER)
AS
BEGIN
  INSERT INTO quaritems (itemid, itempropsid, itemrawbagfile, itemrawdatafile, itemrawdataencodetype)
  VALUES (:itemid, :itempropsid, :itemrawbagfile, :itemrawdatafile, :itemrawdataencodetype);
END
/*end*/
CREATE PROCEDURE insertitemprops (
  itemdeliverytime TIMESTAMP,
  itemdeliverydatepart TIMESTAMP,
  itemdeliverytimepart TIMESTAMP,
  itemid VARCHAR(255) CHARACTER SET ASCII,
  itemmultiparttype INTEGER,
  itempartcount INTEGER,
  itempropsid VARCHAR(255),
  itemdisplaydstaddr BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemdisplaysrcaddr BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemservername VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemsourceclassid INTEGER,
  itemsourceid INTEGER,
  itemsubject VARCHAR(5000) CHARACTER SET UNICODE_FSS,
  itemthreatreport BLOB SUB_TYPE 0,
  itemtopthreatparentpluginid INTEGER,
  itemtopthreatpluginid INTEGER,
  itemtopthreaterror VARCHAR(5000) CHARACTER SET UNICODE_FSS,
  itemquarstoretime INTEGER)
AS
BEGIN
  INSERT INTO quaritemprops (itemid, itempropsid, itemidshort, itemservername, itemsubject, itemtopthreaterror,
    itemdisplaysrcaddr, itemdisplaydstaddr, itemdeliverytime, itemdeliverydatepart, itemdeliverytimepart,
    itemsourceclassid, itemsourceid, itemmultiparttype, itempartcount, itemtopthreatparentpluginid,
    itemtopthreatpluginid, itemquarstoretime, itemthreatreport)
  VALUES (:itemid, :itempropsid, GEN_ID(itemidshort, 1), :itemservername, :itemsubject, :itemtopthreaterror,
    :itemdisplaysrcaddr, :itemdisplaydstaddr, :itemdeliverytime, :itemdeliverydatepart, :itemdeliverytimepart,
    :itemsourceclassid, :itemsourceid, :itemmultiparttype, :itempartcount, :itemtopthreatparentpluginid,
    :itemtopthreatpluginid, :itemquarstoretime, :itemthreatreport);
END
/*end*/
CREATE PROCEDURE insertitemparts (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  partcontentcodepage INTEGER,
  partcontentlength INTEGER,
  partcontenttype VARCHAR(50) CHARACTER SET UNICODE_FSS,
  partdisplayname VARCHAR(255) CHARACTER SET UNICODE_FSS,
  partfilename VARCHAR(255) CHARACTER SET UNICODE_FSS,
  partid VARCHAR(255),
  partindex INTEGER,
  partencoding VARCHAR(50),
  partrawdatafile VARCHAR(255) CHARACTER SET UNICODE_FSS)
AS
BEGIN
  INSERT INTO quaritemparts (itemid, partid, partindex, partcontentcodepage, partcontentlength, partcontenttype,
    partencoding, partdisplayname, partfilename, partrawdatafile)
  VALUES (:itemid, :partid, :partindex, :partcontentcodepage, :partcontentlength, :partcontenttype,
    :partencoding, :partdisplayname, :partfilename, :partrawdatafile);
END
/*end*/
CREATE PROCEDURE insertitemthreatparts (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  partid VARCHAR(255),
  parttopthreatpluginid INTEGER,
  parttopthreatdetail VARCHAR(5000) CHARACTER SET UNICODE_FSS)
AS
BEGIN
  INSERT INTO quaritemthreatparts (itemid, partid, parttopthreatpluginid, parttopthreatdetail)
  VALUES (:itemid, :partid, :parttopthreatpluginid, :parttopthreatdetail);
END
/*end*/
CREATE PROCEDURE insertitemthreats (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  partid VARCHAR(255),
  threatdetail VARCHAR(5000) CHARACTER SET UNICODE_FSS,
  threaterror VARCHAR(5000) CHARACTER SET UNICODE_FSS,
  threatid VARCHAR(255),
  threatparentpluginid INTEGER,
  threatpluginid INTEGER,
  threatpriority INTEGER)
AS
BEGIN
  INSERT INTO quaritemthreats (itemid, partid, threatid, threatparentpluginid, threatpluginid, threatpriority,
    threatdetail, threaterror)
  VALUES (:itemid, :partid, :threatid, :threatparentpluginid, :threatpluginid, :threatpriority,
    :threatdetail, :threaterror);
END
/*end*/
CREATE PROCEDURE isiteminstore (
  itemid VARCHAR(255) CHARACTER SET ASCII)
RETURNS (
  x INTEGER)
AS
BEGIN
  x = NULL;
  SELECT FIRST 1 1 FROM quaritems WHERE itemid = :itemid INTO :x;
END
/*end*/
CREATE PROCEDURE getitemsourceid (
  itemid VARCHAR(255) CHARACTER SET ASCII)
RETURNS (
  sourceid INTEGER)
AS
BEGIN
  sourceid = NULL;
  SELECT FIRST 1 p.itemsourceid FROM quaritems i JOIN quaritemprops p ON p.itemid = i.itemid
    WHERE i.itemid = :itemid INTO :sourceid;
END
/*end*/
CREATE PROCEDURE getitemsourceidsimple (
  itemid VARCHAR(255) CHARACTER SET ASCII)
RETURNS (
  sourceid INTEGER)
AS
BEGIN
  sourceid = NULL;
  SELECT FIRST 1 itemsourceid FROM quaritemprops WHERE itemid = :itemid INTO :sourceid;
END
/*end*/
CREATE PROCEDURE insertmsecitemprops (
  itemaddrcc BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemaddrto BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemdatabasename VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemdisplaycc BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemdisplayto BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemfoldername VARCHAR(2000) CHARACTER SET UNICODE_FSS,
  itemid VARCHAR(255) CHARACTER SET ASCII,
  itempropsid VARCHAR(255),
  itemmailboxname VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemreceivedbyaddrtype VARCHAR(50) CHARACTER SET UNICODE_FSS,
  itemreceivedbyemailaddress VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemreceivedbyname VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemscanresult INTEGER,
  itemscandirection INTEGER,
  itemsenderaddrtype VARCHAR(50) CHARACTER SET UNICODE_FSS,
  itemsenderemailaddress VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemsendername VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemsentrepresentingaddrtype VARCHAR(50) CHARACTER SET UNICODE_FSS,
  itemsentrepresentingemailaddres VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemsentrepresentingname VARCHAR(255) CHARACTER SET UNICODE_FSS,
  itemsubmittime TIMESTAMP,
  itemsubmitdatepart TIMESTAMP,
  itemsubmittimepart TIMESTAMP,
  itemurlname VARCHAR(2000) CHARACTER SET UNICODE_FSS,
  itemsenderorig BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS,
  itemrecipientorig BLOB SUB_TYPE TEXT CHARACTER SET UNICODE_FSS)
AS
BEGIN
  INSERT INTO msecitemprops (itemid, itempropsid, itemdatabasename, itemmailboxname, itemfoldername, itemurlname,
    itemsendername, itemsenderaddrtype, itemsenderemailaddress, itemsentrepresentingname,
    itemsentrepresentingaddrtype, itemsentrepresentingemailaddres, itemreceivedbyname, itemreceivedbyaddrtype,
    itemreceivedbyemailaddress, itemdisplayto, itemaddrto, itemdisplaycc, itemaddrcc, itemsenderorig,
    itemrecipientorig, itemsubmittime, itemsubmitdatepart, itemsubmittimepart, itemscanresult, itemscandirection)
  VALUES (:itemid, :itempropsid, :itemdatabasename, :itemmailboxname, :itemfoldername, :itemurlname,
    :itemsendername, :itemsenderaddrtype, :itemsenderemailaddress, :itemsentrepresentingname,
    :itemsentrepresentingaddrtype, :itemsentrepresentingemailaddres, :itemreceivedbyname, :itemreceivedbyaddrtype,
    :itemreceivedbyemailaddress, :itemdisplayto, :itemaddrto, :itemdisplaycc, :itemaddrcc, :itemsenderorig,
    :itemrecipientorig, :itemsubmittime, :itemsubmitdatepart, :itemsubmittimepart, :itemscanresult, :itemscandirection);
END
/*end*/
CREATE PROCEDURE insertmsecitemthreats (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  threatid VARCHAR(255),
  threatinfringedruleid VARCHAR(255))
AS
BEGIN
  INSERT INTO msecitemthreats (itemid, threatid, threatinfringedruleid)
  VALUES (:itemid, :threatid, :threatinfringedruleid);
END
/*end*/
CREATE PROCEDURE insertmsecitemparts (
  itemid VARCHAR(255) CHARACTER SET ASCII,
  partid VARCHAR(255),
  partrendering BLOB SUB_TYPE 0)
AS
BEGIN
  INSERT INTO msecitemparts (itemid, partid, partrendering)
  VALUES (:itemid, :partid, :partrendering);
END
/*end*/
INSERT INTO quarstoreclock (quarstoretime) VALUES (0)
/*end*/
INSERT INTO quarfiltersinfo (keyf, valuef) VALUES ('filterfields', '<FilterFields><FilterField><PropertyName>ItemDeliveryDatePart</PropertyName><PropertyDbField>itemdeliverydatepart</PropertyDbField><PropertyType>2</PropertyType></FilterField><FilterField><PropertyName>ItemDeliveryTime</PropertyName><PropertyDbField>itemdeliverytime</PropertyDbField><PropertyType>2</PropertyType></FilterField><FilterField><PropertyName>ItemDeliveryTimePart</PropertyName><PropertyDbField>itemdeliverytimepart</PropertyDbField><PropertyType>4</PropertyType></FilterField><FilterField><PropertyName>ItemSubject</PropertyName><PropertyDbField>itemsubject</PropertyDbField><PropertyType>1</PropertyType></FilterField><FilterField><PropertyName>ItemDisplaySrcAddr</PropertyName><PropertyDbField>itemdisplaysrcaddr</PropertyDbField><PropertyType>1</PropertyType></FilterField><FilterField><PropertyName>ItemDisplayDstAddr</PropertyName><PropertyDbField>itemdisplaydstaddr</PropertyDbField><PropertyType>1</PropertyType></FilterField><FilterField><PropertyName>ItemServerName</PropertyName><PropertyDbField>itemservername</PropertyDbField><PropertyType>1</PropertyType></FilterField><FilterField><PropertyName>ItemSourceClassId</PropertyName><PropertyDbField>itemsourceclassid</PropertyDbField><PropertyType>0</PropertyType></FilterField><FilterField><PropertyName>ItemSourceId</PropertyName><PropertyDbField>itemsourceid</PropertyDbField><PropertyType>0</PropertyType></FilterField><FilterField><PropertyName>ItemQuarStoreTime</PropertyName><PropertyDbField>itemquarstoretime</PropertyDbField><PropertyType>0</PropertyType></FilterField><FilterField><PropertyName>ItemTopThreatPlugInId</PropertyName><PropertyDbField>itemtopthreatpluginid</PropertyDbField><PropertyType>0</PropertyType></FilterField><FilterField><PropertyName>ThreatPlugInId</PropertyName><PropertyDbField>threatpluginid</PropertyDbField><PropertyType>0</PropertyType></FilterField><FilterField><PropertyName>ThreatPriority</PropertyName><PropertyDbField>threatpriority</PropertyDbField><PropertyType>0</PropertyType></FilterField></FilterFields>')
/*end*/
INSERT INTO quaritemstoreinfo (schemaversion) VALUES (14)
/*end*/
