/* Items database schema step 12 to 13. */
UPDATE quaritemstoreinfo SET schemaversion = 13
/*end*/
