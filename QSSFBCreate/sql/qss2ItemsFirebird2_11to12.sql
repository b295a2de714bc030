/* Items database schema step 11 to 12. */
UPDATE quaritemstoreinfo SET schemaversion = 12
/*end*/
