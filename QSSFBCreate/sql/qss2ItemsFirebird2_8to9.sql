/* Items database schema step 8 to 9. */
UPDATE quaritemstoreinfo SET schemaversion = 9
/*end*/
