using System;
using EvdeFen.Sql;

namespace MetadataCache
{
    class SugarCrmJsonBuilder : SqlToJsonBase
    {
        TableMetadata tableMetadata = null;
        string cultureName;
        public SugarCrmJsonBuilder(TableMetadata table, string culture)
        {
            this.tableMetadata = table;
            this.cultureName = culture;
        }

        /// <summary>
        /// Traverse data structure and create where clause.
        /// 
        /// $and:[{"field":{"value":"value"}},{"field2":{"value2":"value2"}}]
        /// 
        /// </summary>
        private void Traverse(SqlConditionNode sqlObject, JsonWriter andClause, JsonWriter orClause, bool isOr, TableMetadata queryColl, bool enhanced)
        {
            if (sqlObject == null)
            {
                return;
            }
            if (sqlObject is SqlCondition)
            {
                SqlCondition condition = (SqlCondition)sqlObject;

                bool goOr = false;
                switch (condition.GetLogicOp())
                {
                    case SqlLogicalOperator.And:
                        goOr = false;
                        break;
                    case SqlLogicalOperator.Or:
                        goOr = true;
                        break;
                }

                Traverse(condition.GetRight(), andClause, orClause, goOr, queryColl, enhanced);
                Traverse(condition.GetLeft(), andClause, orClause, goOr, queryColl, enhanced);
            }
            else if (sqlObject is SqlCriteria)
            {
                SqlCriteria criteria = (SqlCriteria)sqlObject;
                String op = criteria.GetOperatorAsString();
                SqlColumn lColumn = null;
                SqlExpression rValue = null;
                if (criteria.GetLeft() is SqlGeneralColumn && 
                    (criteria.GetRight() is SqlValueExpression ||
                        criteria.GetRight() is SqlExpressionList)
                        )
                {
                    lColumn = (SqlColumn)criteria.GetLeft();
                    rValue = criteria.GetRight();
                }
                else if (criteria.GetRight() is SqlGeneralColumn &&
                    (criteria.GetLeft() is SqlValueExpression ||
                        criteria.GetLeft() is SqlExpressionList)
                        )
                {
                    lColumn = (SqlColumn)criteria.GetRight();
                    rValue = criteria.GetLeft();
                }
                else
                {
                    // Things like:  WHERE "field" = "value" OR "lastname" = "hi" AND "lastname" = "bye"
                    // Depth 0:
                    //  - AND
                    // Depth 1: 
                    //  - AND
                    //  - OR (left)
                    // Depth 2:
                    //  - AND
                    //  - OR (right)
                    //  - field = value (left)
                    // Depth 3
                    //  - OR
                    //  - and/or other criteria.
                    if (enhanced)
                    {
                        return;
                    }

                    throw new ParseException("SugarCRM Error", "Complex filters are not supported without setting SupportEnchancedSQL to True.");
                }
                String columnName = lColumn.GetColumnName().ToLower();
                String value = "";
                String cmpOp = "";
                Boolean wasQuoted = true;
                if (op.Equals("IN") || op.Equals("NOT IN"))
                {
                    wasQuoted = false;
                    cmpOp = op.Equals("IN") ? "$in" : "$not_in";
                    JsonWriter sb = new JsonWriter();
                    String evald = "";
                    
                    SqlExpressionList sqlExprList = (SqlExpressionList)rValue;
                    for (int i = 0; i < sqlExprList.GetExprList().Length; i++)
                    {
                        evald = "";
                        SqlValue d;
                        try
                        {
                            d = sqlExprList.GetExprList()[i].Evaluate();
                        }
                        catch (Exception e)
                        {
                            throw new ParseException("", ExceptionHelper.r(e));
                        }

                        if (d.GetValueType() == SqlValueType.NULL)
                        {
                            evald = "";
                        }
                        else
                        {
                            evald = d.GetValueAsString("").Trim();
                        }

                        // If it is a date, format properly.
                        if (queryColl.w(columnName)?.GetDataType() == 5)
                        {
                            evald = ageDateTimeFiltersForAPI(evald, 6);
                        }

                        if (sb.A() > 0)
                        {
                            sb.BC(",");
                        }
                        sb.BC("\"" + StringHelper.Qx(evald, false) + "\"");
                    }

                    value = "[" + sb.ToString() + "]";
                }
                else if (sqlObject is SqlCriteria)
                {
                    SqlValue d;
                    try
                    {
                        d = rValue.Evaluate();
                    }
                    catch (Exception e)
                    {
                        throw new ParseException("", ExceptionHelper.r(e));
                    }
                    value = d.GetValueAsString("");

                    // If it is a date, format properly; LIKE patterns are left as written.
                    if (queryColl.w(columnName)?.GetDataType() == 5 && !StringHelper.IsNullOrEmpty(value) && !op.EndsWith("LIKE"))
                    {
                        value = ageDateTimeFiltersForAPI(value, 6);
                    }

                    if (op.Equals("="))
                    {
                        cmpOp = "$equals";
                    }
                    else if (op.Equals("<>") || op.Equals("!="))
                    {
                        cmpOp = "$not_equals";
                    }
                    else if (op.Equals(">="))
                    {
                        cmpOp = "$gte";
                    }
                    else if (op.Equals("<="))
                    {
                        cmpOp = "$lte";
                    }
                    else if (op.Equals("<"))
                    {
                        cmpOp = "$lt";
                    }
                    else if (op.Equals(">"))
                    {
                        cmpOp = "$gt";
                    }
                    else if (op.Equals("LIKE"))
                    {
                        if (value.StartsWith("%") && value.EndsWith("%"))
                        {
                            cmpOp = "$contains";
                        }
                        else if (value.StartsWith("%"))
                        {
                            cmpOp = "$ends";
                        }
                        else if (value.EndsWith("%"))
                        {
                            cmpOp = "$starts";
                        }
                        else
                        {
                            cmpOp = "$equals";
                        }
                        value = value.Replace("%", "");
                    }
                    else if (op.Equals("IS"))
                    {
                        value = "";
                        cmpOp = "$is_null";

                    }
                    else if (op.Equals("IS NOT"))
                    {
                        value = "";
                        cmpOp = "$not_null";
                    }
                    else
                    {
                        if (enhanced)
                        {
                            // Ignore it - assume upstream will filter it out.
                            return;
                        }
                        else
                        {
                            throw new ParseException("QueryItemImplException", "Unrecognised operator in WHERE clause: '" + op + "'.");
                        }
                    }
                }

                if (StringHelper.IsNullOrEmpty(value))
                {
                    value = "\"\"";
                    wasQuoted = false;
                }

                // Check for incorrect querying relationship
                for (int c = 0; c < queryColl.s(); c++)
                {
                    if (queryColl.b(c) != null && queryColl.b(c).ToLower().Equals(columnName.ToLower()))
                    {
                        if (!StringHelper.IsNullOrEmpty(queryColl.nO(c, "other:relatedId")))
                        {
                            if (enhanced)
                            {
                                return;
                            }
                            else
                            {
                                throw new ParseException("SugarCRMException", StringHelper.EE(
                                    "SugarCRM does not support filtering related fields by anything other than id.  Use [{0}] instead of [{1}] in the WHERE clause.",
                                    new string[] {
                                    queryColl.nO(c, "other:relatedId"),
                                    columnName }));
                            }
                        }
                    }
                }
                
                // Skip adding in not equals
                if (cmpOp == "$not_equals")
                {
                    return;
                }

                if (isOr)
                {
                    if (orClause.A() > 0)
                    {
                        orClause.BC(",");
                    }

                    orClause.BC("{\"" + StringHelper.Qx(columnName, false) + "\":{\"" + cmpOp + "\":" + (wasQuoted ? "\"" + StringHelper.Qx(value, false) + "\"" : value) + "}}");
                }
                else
                {
                    if (andClause.A() > 0)
                    {
                        andClause.BC(",");
                    }
                    andClause.BC("{\"" + StringHelper.Qx(columnName, false) + "\":{\"" + cmpOp + "\":" + (wasQuoted ? "\"" + StringHelper.Qx(value, false) + "\"" : value) + "}}");
                }

                
            }
        }


        public string BuildFilter(SqlParser sqlObject, Boolean enhanced)
        {
            if (this.tableMetadata == null)
            {
                return "";
            }

            JsonWriter whereClause = new JsonWriter();
            JsonWriter andClause = new JsonWriter();
            JsonWriter orClause = new JsonWriter();


            if (sqlObject != null &&
                sqlObject.GetSelect() != null &&
                sqlObject.GetSelect().GetCriteria() != null)
            {
                Traverse(sqlObject.GetSelect().GetCriteria(), andClause, orClause, false, this.tableMetadata, enhanced);
            }

            if (andClause.A() > 0)
            {
                whereClause.BC("\"$and\":[" + andClause.ToString() + "]");
            }
            if (orClause.A() > 0)
            { 
                if (whereClause.A() > 0)
                {
                    whereClause.BC(",");
                }
                whereClause.BC("\"$or\":[" + orClause.ToString() + "]");
            }
            
            if (whereClause.A() > 0)
            {
                return "\"filter\":[{" + whereClause.ToString() + "}]";
            }

            return "";
            
        }


        public string BuildInsertValues(SqlParser sqlObject)
        {
            if (this.tableMetadata == null)
            {
                return "";
            }

           
            string insertClause = "";
            if (sqlObject != null &&
                sqlObject.GetInsert() != null &&
                sqlObject.GetInsert().GetColumns() != null)
            {
                insertClause = buildInsertFromColumns(this.tableMetadata, sqlObject.GetInsert().GetColumns(), true);
            }

            return insertClause;

        }

        public string BuildUpdateValues(SqlParser sqlObject)
        {
            if (this.tableMetadata == null)
            {
                return "";
            }
            string insertClause = "";
            if (sqlObject != null &&
                sqlObject.GetUpdate() != null &&
                sqlObject.GetUpdate().GetColumns() != null)
            {
                insertClause = buildInsertFromColumns(this.tableMetadata, sqlObject.GetUpdate().GetColumns(), false);
            }

            return insertClause;

        }


        public string BuildOrderBy(SqlParser sqlObject)
        {
            JsonWriter sortClause = new JsonWriter();
            SqlCollection<SqlOrderSpec> s = sqlObject.GetSelect().GetOrderBy();
            foreach (SqlOrderSpec c in s)
            {
                if(sortClause.A() > 0)
                {
                    sortClause.BC(",");
                }
                sortClause.BC(
                    c.GetOrder() == SqlOrderOptions.ASC ? c.GetResolvedColumnName().ToLower() + ":ASC" : c.GetResolvedColumnName().ToLower() + ":DESC"
                    );
            }

            return sortClause.ToString();
        }

        /// <summary>
        /// Builds the insert or update JSON request
        /// </summary>
        private string buildInsertFromColumns(TableMetadata table, SqlCollection<SqlColumn> columns, bool insert)
        {
            ColumnValueSet values = new ColumnValueSet();
            foreach (SqlColumn col in columns)
            {

                if (col is SqlFormulaColumn)
                {
                    continue;
                }

                ColumnInfo columnInfo = null;

                String name = col.GetColumnName();
                String value = null;
                SqlValue d;
                try
                {
                    d = col.GetValueExpr().Evaluate();
                }
                catch (Exception e)
                {
                    throw new ParseException("", ExceptionHelper.r(e));
                }
                value = d.GetValueAsString("");

                columnInfo = table.w(name);
                Int32 dataType = DataTypeMapper.EE(columnInfo.GetDataType(), TypeMapConstants<TypeMapTarget>.n);
                
                // If this is an aggregate column, send it as an aggregate value.
                if (!StringHelper.IsNullOrEmpty(columnInfo.GetExtraInfo("other:aggregate")))
                {
                    dataType = TypeMapConstants<TypeMapTarget>.r;
                }

                if (insert && StringHelper.IsNullOrEmpty(value))
                {
                    // If it was empty and this is an "insert", just skip it
                    continue;
                }
                else if (d.GetValueType().Equals(SqlValueType.NULL) ||
                    StringHelper.IsNullOrEmpty(value))
                {
                    values.s("/json/" + name.ToLower(), "");
                }
                else
                {
                    values.L("/json/" + name.ToLower(), ageDateTimeFiltersForAPI(value, columnInfo.GetDataType()), dataType);
                }

            }

            return values.ToString();
        }


        /// <summary>
        /// Converts the filter dates into a format SugarCRM can use.
        /// 
        /// http://support.sugarcrm.com/02_Documentation/01_Sugar_Developer/Sugar_Developer_Guide_6.5/01_Web_Services/REST_API/Common_URL_Parameters/filter
        /// 
        /// </summary>
        private string ageDateTimeFiltersForAPI(string input, Int32 type)
        {
            String ret = input;

            if (type == 5 || type == 6)
            {
                try
                {
                    DateParser datTimParser = DateParser.G(ret, false, true);
                    ret = datTimParser.N("", false);

                }
                catch (Exception e)
                {
                    throw new ParseException("Error", "Failed parsing date value [" + input + "]");
                }
            }
            else if (type == 8)
            {
                if (!StringHelper.IsNullOrEmpty(cultureName))
                {
                    ret = Double.Parse(ret, System.Globalization.CultureInfo.GetCultureInfo(cultureName)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    ret = Double.Parse(ret, System.Globalization.CultureInfo.CurrentCulture).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            else if (type == 3)
            {
                // Convert boolean into proper true/false.
                try
                {
                    Boolean s = StringHelper.ParseBoolean(input, false);
                    ret = s ? "true" : "false";
                }
                catch (Exception e)
                {
                    throw new ParseException("Error", "Failed parsing boolean value [" + input + "]");
                }
            }

            return ret;

        }


    }


}
