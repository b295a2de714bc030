/* Items database schema step 10 to 11. */
UPDATE quaritemstoreinfo SET schemaversion = 11
/*end*/
