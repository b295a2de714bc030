/*
 * Builds the Firebird SELECT that returns the ids of quarantine items matching a filter, plus an
 * FbCommand that carries its parameters. Subclasses supply the WHERE expression and the sort
 * fields through the two abstract methods. getFilterQueryString calls getExpressionQueryString
 * first, and that call fills the shared parameter, join and join-table lists that the rest of the
 * query is built from. The query has four levels: a join of quaritems, quaritemprops and any extra
 * tables; a select of the needed columns; a DISTINCT select filtered by the expression and the
 * uniquefield subqueries; and an outer select that sorts. Sort names are checked to be plain
 * identifiers before they are pasted into the SQL text.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using SelraNix.ML.QSS;
using SelraNix.ML.QSS.DAL.QuarItems;
using SelraNix.ML.QSS.DAL.QuarFilters;
using FirebirdSql.Data.FirebirdClient;

namespace SelraNix.ML.QSS.DAL.FB.QuarItems
{
    /// <summary>
    /// Quarantine item filter implementation base class.
    /// </summary>
    [Serializable]
    abstract class QuarFilterImplBase : IQuarFilterImpl
    {
        #region IQuarFilterImpl Members

        /// <summary>
        /// Returns the expression query string.
        /// </summary>
        /// <param name="strExpression">strExpression parameter</param>
        /// <param name="ParametersCollection">parameters collection</param>
        /// <param name="JoinsCollection">joins collection</param>
        /// <param name="JoinTableNames">join table names</param>
        /// <returns>function result</returns>
        public abstract QSSRESULT getExpressionQueryString(IQssDal dal,
            out string strExpression, 
            ref ArrayList ParametersCollection, 
            ref ArrayList JoinsCollection, 
            ref ArrayList JoinTableNames);
        /// <summary>
        /// Returns the sort field collection.
        /// </summary>
        /// <param name="sortFields">sortFields parameter</param>
        /// <returns>function result</returns>
        public abstract QSSRESULT getSortFieldsCollection(out QuarSortPropsCollection sortFields);

        /// <summary>
        /// Returns the query string
        /// </summary>
        /// <param name="strFilterQueryString">strFilterQueryString parameter</param>
        /// <param name="iFilterCommand">iFilterCommand parameter</param>
        /// <returns>function result</returns>
        public QSSRESULT getFilterQueryString(IQssDal dal, out string strFilterQueryString, out IDbCommand iFilterCommand)
        {
            Trace.WriteLine("QuarFilterImplBase::getFilterQueryString...");
            
            string strExpression=null;
            QuarSortPropsCollection SortFields = null;
            string OrderByClause = null;
            // These lists start empty and are passed by reference to getExpressionQueryString,
            // which for a complex filter hands the same lists to every nested condition.
            ArrayList Joins = new ArrayList();
            ArrayList Parameters = new ArrayList();
            ArrayList JoinTablenames = new ArrayList();
            int indexCounter = 0;

            // On failure both outputs are null and no SQL is built.
            if (this.getExpressionQueryString(dal,out strExpression, ref Parameters, ref Joins, ref JoinTablenames) != QSSRESULT.OK)
            {
                strFilterQueryString = null;
                iFilterCommand = null;
                return QSSRESULT.ERR_OPERATION_FAILED;
            }

            Trace.WriteLine("QuarFilterImplBase::getFilterQueryString::getSortFieldsCollection...");
            // The result code is not checked; a null collection means no ORDER BY and no extra
            // sort columns.
            getSortFieldsCollection(out SortFields);
            Trace.WriteLine("QuarFilterImplBase::getFilterQueryString::getSortFieldsCollection...ok");

            // Sort names go into the SQL text unquoted, so every one is validated before any is
            // used, and one bad name fails the whole call.
            for (indexCounter = 0; SortFields != null && indexCounter < SortFields.Count; indexCounter++)
            {
                if (!isColumnIdentifier(((QuarSortProp)SortFields[indexCounter]).SortProp))
                {
                    strFilterQueryString = null;
                    iFilterCommand = null;
                    return QSSRESULT.ERR_OPERATION_FAILED;
                }
            }
               
            if ( SortFields != null)
            {
                if (SortFields.Count > 0)
                {
                    OrderByClause = " ORDER BY ";
                    for(indexCounter = 0;indexCounter < SortFields.Count;indexCounter++)
                    {
                        if (indexCounter > 0) OrderByClause += ",";
                        // Names are compared lower-cased, so ItemSubject and itemsubject take the
                        // same branch.
                        string strPropName = ((QuarSortProp)SortFields[indexCounter]).SortProp.ToLower(CultureInfo.InvariantCulture);
                        // These four columns sort case-insensitively on their first 55 characters
                        // only, so two subjects that differ only after character 55 sort as equal.
                        if (strPropName == "itemsubject"
                            || strPropName == "itemdisplaysrcaddr"
                            || strPropName == "itemdisplaydstaddr"
                            || strPropName == "itemtopthreaterror"
                            )
                            OrderByClause += " upper(substring(filtertable." + strPropName + " FROM 1 FOR 55))";
                        else
                        {
                            // The cast requires dal to be a DalCore; any other IQssDal throws
                            // InvalidCastException here. It is reached only for sort fields other
                            // than the four text columns.
                            DalCore thisDal = (DalCore)dal;
                            if (thisDal.columnTableMapping.ContainsKey(strPropName))
                            {
                                // A sort column held in another table adds that table once to
                                // JoinTablenames, so it is joined below even if the expression
                                // never used it. This must happen before strInnerParenthsis is
                                // sized.
                                if(!JoinTablenames.Contains(thisDal.columnTableMapping[strPropName]))
                                    JoinTablenames.Add(thisDal.columnTableMapping[strPropName]);
                                OrderByClause += "filtertable." + strPropName;
                            }
                            else
                                OrderByClause += "filtertable." + ((QuarSortProp)SortFields[indexCounter]).SortProp;
                        }

                        // An unknown direction sorts ascending, the same as ASCENDING.
                        switch(((QuarSortProp)SortFields[indexCounter]).SortDirection)
                        {
                            case SORTDIRECTION.ASCENDING:
                                OrderByClause += " ASC ";
                                break;
                            case SORTDIRECTION.DESCENDING:
                                OrderByClause += " DESC ";
                                break;
                            default:
                                OrderByClause += " ASC ";
                                break;
                        }
                    }
                }
                else
                    OrderByClause="";
            }
            else
                OrderByClause="";

            // The outer select returns only itemid, but the DISTINCT inner select also carries
            // every other sort column. This lets the outer ORDER BY refer to them as filtertable
            // columns.
            strFilterQueryString = "SELECT filtertable.itemid FROM ( SELECT DISTINCT fulltable.itemid";
            for(indexCounter = 0;SortFields != null && indexCounter < SortFields.Count;indexCounter++)
            {
                // itemid is already the first column of the DISTINCT select, so it is not listed
                // twice.
                if (((QuarSortProp)SortFields[indexCounter]).SortProp.ToLower(CultureInfo.InvariantCulture) == "itemid")
                    continue;
                strFilterQueryString += ",";
                strFilterQueryString += "fulltable.";
                strFilterQueryString += ((QuarSortProp)SortFields[indexCounter]).SortProp;
            }

            string strInnerParenthsis = "";
            // One '(' per join table. The ')' after the base join and after each added join each
            // close one level, so the parentheses balance for any count, including zero. With
            // tables t1 and t2 the text reads FROM ( ((quaritems ... ) LEFT OUTER JOIN t1 ... )
            // LEFT OUTER JOIN t2 ... ) ) AS fulltable.
            strInnerParenthsis = strInnerParenthsis.PadRight(JoinTablenames.Count, '(');
            

            // Construct the sorting subquery
            ArrayList tmpSubqueryFields = new ArrayList();
            // The innermost select lists each parameter's SourceColumn once, lower-cased, so the
            // filter expression can refer to those columns through fulltable.
            foreach (FbParameter param in Parameters)
            {
                // Every parameter needs a SourceColumn, since ToLower on null throws. Duplicates,
                // compared lower-cased, are listed once.
                if (!tmpSubqueryFields.Contains(param.SourceColumn.ToLower(CultureInfo.InvariantCulture)))
                    tmpSubqueryFields.Add(param.SourceColumn.ToLower(CultureInfo.InvariantCulture));
            }
            // Each name gets a leading comma because the list follows itemprops.itemidshort in the
            // select.
            string subquerycolumnlist = "";
            for (int counter = 0; counter < tmpSubqueryFields.Count; counter++)
                subquerycolumnlist = subquerycolumnlist + "," + (string)tmpSubqueryFields[counter];

            // Append the filterpropnames from the SortFields collection that are not in the filter parameters
            for (int counter = 0; SortFields != null && counter < SortFields.Count; counter++)
            {
                string strTmpName = ((QuarSortProp)SortFields[counter]).SortProp.ToLower(CultureInfo.InvariantCulture);
                // itemid and itemidshort are already selected. Other sort columns are added
                // lower-cased unless a parameter already brought them in.
                if ((strTmpName != "itemidshort") && (strTmpName != "itemid"))
                    if(!tmpSubqueryFields.Contains(strTmpName))
                        subquerycolumnlist = subquerycolumnlist + "," + strTmpName;
            }

            // Columns come from itemprops, so an item without a quaritemprops row yields a null
            // itemid, which the outer 'filtertable.itemid is not null' drops.
            strFilterQueryString += " FROM ( SELECT itemprops.itemid, itemprops.itemidshort "+subquerycolumnlist+" FROM ( " + strInnerParenthsis +
                                    "quaritems items LEFT OUTER JOIN quaritemprops itemprops ON " +
                                    " items.itemid = itemprops.itemid) ";
            for(indexCounter = 0;indexCounter<JoinTablenames.Count;indexCounter++)
            {
                string strJoinTableName = (string)JoinTablenames[indexCounter];
                strFilterQueryString += " LEFT OUTER JOIN " + strJoinTableName + 
                                        " ON " +
                                        " items.itemid = " + strJoinTableName + ".itemid ) ";
                
            }

            strFilterQueryString += " ) AS fulltable";

            // Each join text becomes a derived table named uniquefield0, uniquefield1 and so on by
            // its position in Joins, the order in which the conditions added them.
            for(indexCounter = 0;indexCounter<Joins.Count;indexCounter++)
            {
                strFilterQueryString += string.Format(",({0}) AS uniquefield{1}",((string)Joins[indexCounter]),indexCounter.ToString());
            }
            
            strFilterQueryString += " WHERE (1=1)";

            // Each uniquefield table is tied to the current item; two joins add ' AND
            // uniquefield0.itemid= fulltable.itemid AND uniquefield1.itemid= fulltable.itemid'.
            for(indexCounter = 0;indexCounter<Joins.Count;indexCounter++)
            {
                strFilterQueryString += " AND ";
                strFilterQueryString += string.Format("uniquefield{0}",indexCounter.ToString());
                strFilterQueryString += ".";
                strFilterQueryString += "itemid";
                strFilterQueryString += "=";
                strFilterQueryString += " fulltable.itemid";
            }

            // The expression sits in its own parentheses so an OR inside it cannot escape the AND
            // chain before it.
            strFilterQueryString += " AND " + " ( " + strExpression + " ) " + " ) AS filtertable " + " WHERE filtertable.itemid is not null "+ OrderByClause + " ;"; 
            
            FbCommand newCommand = new FbCommand();
            newCommand.CommandText = strFilterQueryString;
            
            // Parameters are added in the order the expression collected them.
            foreach (FbParameter currentParam in Parameters)
            {
                Trace.WriteLine("QuarFilterImplBase::getFilterQueryString,Adding parameter...");
                newCommand.Parameters.Add(currentParam);
                Trace.WriteLine("QuarFilterImplBase::getFilterQueryString,Adding parameter...");
            }

            iFilterCommand = newCommand;
            
            Trace.WriteLine("QuarFilterImplBase::getFilterQueryString...ok");
            return QSSRESULT.OK;
        }

        #endregion

        /// <summary>
        /// Checks that a name is a plain (unquoted) column identifier.
        /// </summary>
        /// <param name="name">column name</param>
        /// <returns>true if the name is a plain identifier</returns>
        private static bool isColumnIdentifier(string name)
        {
            // Null or empty names are rejected.
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool letter = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
                bool other = (c >= '0' && c <= '9') || c == '_' || c == '$';
                // The first character must be an ASCII letter; later ones may also be digits, '_'
                // or '$'. So 'item_1' passes, while '1item' and 'item name' fail.
                if (!(letter || (i > 0 && other)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        protected QuarFilterImplBase() {}
    }
}
