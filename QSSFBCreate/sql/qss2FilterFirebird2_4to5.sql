/* Filters database schema step 4 to 5. */
UPDATE quarfilterstoreinfo SET schemaversion = 5
/*end*/
