using System;
using System.Collections;

using SelraNix.ML.QSS;
using SelraNix.ML.QSS.DAL.QuarItems;
using SelraNix.ML.QSS.DAL.QuarFilters;
using FirebirdSql.Data.FirebirdClient;


namespace SelraNix.ML.QSS.DAL.FB.QuarItems
{
    /// <summary>
    /// Contains the implementation for quarantine filters.
    /// </summary>
    [Serializable]
    class QuarComplexFilterImpl : QuarFilterImplBase
    {
        #region Member Variables

        EXPRESSIONOPERATORS m_ExpressionOperator;
        ArrayList m_Conditions;
        QuarSortPropsCollection m_SortFields = null;


        #endregion

        #region Properties


        /// <summary>
        /// Expression operator of the filter impl.
        /// </summary>
        public EXPRESSIONOPERATORS ExpressionOperator
        {
            get
            {
                return m_ExpressionOperator;
            }
            set
            {
                // Changing the operator drops all conditions already added, so set the operator
                // before calling addCondition.
                clearConditions();
                m_ExpressionOperator = value;
            }
        }

        #endregion

        #region Methods


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ExpressionOperator">The operator used for linking.</param>
        /// <param name="sortFields">the collection of sortfields to be used.</param>
        public QuarComplexFilterImpl(EXPRESSIONOPERATORS ExpressionOperator, QuarSortPropsCollection sortFields)
        {
            m_Conditions = new ArrayList();
            m_ExpressionOperator = ExpressionOperator;
            m_SortFields = sortFields;
        }

        /// <summary>
        /// Adds a condition to the filter.
        /// </summary>
        /// <param name="quarFilter">The filter to add.</param>
        /// <returns>function result</returns>
        public QSSRESULT addCondition(IQuarFilterImpl quarFilter)
        {
            // A null condition is rejected and the list stays unchanged.
            if(quarFilter != null)
            {
                m_Conditions.Add(quarFilter);
                return QSSRESULT.OK;
            }

            return QSSRESULT.ERR_OPERATION_FAILED;
        }


        /// <summary>
        /// Removes all conditions from the filter.
        /// </summary>
        public void clearConditions()
        {
            m_Conditions.Clear();
        }


        /// <summary>
        /// Gets the expression query string.
        /// </summary>
        /// <param name="strExpression">The expression query string.</param>
        /// <returns>function result</returns>
        public override QSSRESULT getExpressionQueryString(IQssDal dal, out string strExpression, 
                                                            ref ArrayList ParametersCollection, 
                                                            ref ArrayList JoinsCollection, 
                                                            ref ArrayList JoinTableNames)
        {
            strExpression = "";
            IQuarFilterImpl oCondition = null;
            string strCurrentExpression = null;
            // With no conditions the filter matches every item, through "(1=1)".
            int iCondCount = m_Conditions.Count;
            int i = 0;
            
            if(iCondCount == 0)
            {
                strExpression = "(1=1)";
            }
            else
            {

                for(i=0;i<iCondCount;i++)
                {
                    oCondition = m_Conditions[i] as IQuarFilterImpl;

                    if(oCondition!=null)
                    {
                        // The operator is written before every condition except the first. An
                        // operator other than AND or OR writes nothing, so adjacent conditions run
                        // together.
                        if(i!=0)
                            switch(m_ExpressionOperator)
                            {
                                case EXPRESSIONOPERATORS.AND:
                                    strExpression += " AND ";
                                    break;
                                case EXPRESSIONOPERATORS.OR:
                                    strExpression += " OR ";
                                    break;
                                default:
                                    break;
                            }

                        // Conditions fill the same shared parameter, join and table lists, so
                        // their order decides the uniquefield numbering and the parameter order. A
                        // condition whose call fails fails the whole filter.
                        if(
                            QSSRESULT.OK == oCondition.getExpressionQueryString(dal,out strCurrentExpression,ref ParametersCollection,ref JoinsCollection,ref JoinTableNames)
                            && null != strCurrentExpression
                            )
                        {
                            strExpression+="(";
                            strExpression+=strCurrentExpression;
                            strExpression+=")";
                        }
                        else
                            return QSSRESULT.ERR_OPERATION_FAILED;
                    }
                    else
                    {
                        // This return leaves any text already built in strExpression, but the
                        // caller treats the failure as an error.
                        return QSSRESULT.ERR_OPERATION_FAILED;
                    }

                }

            }

            // If no condition produced any text, the filter falls back to matching everything.
            if(strExpression.Length==0)
                strExpression = "(1=1)";
            return QSSRESULT.OK;

        }

        /// <summary>
        /// Returns the sort field collection.
        /// </summary>
        /// <param name="sortFields">The sort field collection.</param>
        /// <returns>function result</returns>
        public override QSSRESULT getSortFieldsCollection(out QuarSortPropsCollection sortFields)
        {
            // The stored collection itself is returned, not a copy. It may be null, and the base
            // class then builds no ORDER BY.
            sortFields = m_SortFields;
            return QSSRESULT.OK;
        }


        #endregion


    }
}
