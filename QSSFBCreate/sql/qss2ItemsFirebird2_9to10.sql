/* Items database schema step 9 to 10. */
UPDATE quaritemstoreinfo SET schemaversion = 10
/*end*/
