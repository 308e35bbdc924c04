// Part of the stand-in server: turns FetchXML into SQL, as the real server's translator would
// for fetchsql_targetentity. A plain stand-in, not a full engine: attributes, all-attributes,
// link-entity joins, and/or filters of conditions, and orders. Each condition value becomes a
// parameter @p0, @p1, ... declared before the statement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace XrmServer
{
    class SqlTranslator
    {
        /// <summary>
        /// FetchXML has many more operators, such as in, between and the date ones; here any other
        /// faults.
        /// </summary>
        static readonly Dictionary<string, string> Operators = new Dictionary<string, string>
        {
            { "eq", "=" }, { "ne", "<>" }, { "gt", ">" }, { "ge", ">=" }, { "lt", "<" }, { "le", "<=" },
            { "like", "LIKE" }, { "not-like", "NOT LIKE" }, { "null", "IS NULL" }, { "not-null", "IS NOT NULL" }
        };

        readonly List<string> columns = new List<string>();

        readonly List<string> joins = new List<string>();

        readonly List<string> filters = new List<string>();

        readonly List<string> orders = new List<string>();

        readonly List<string> parameters = new List<string>();

        internal static string Translate(string fetchXml)
        {
            XElement entity;
            try
            {
                entity = XElement.Parse(fetchXml).Element("entity");
            }
            catch (XmlException e)
            {
                throw new FaultException("The FetchXML does not parse: " + e.Message);
            }

            SqlTranslator translator = new SqlTranslator();
            string entityName = entity.Attribute("name").Value;
            translator.Add(entity, entityName);

            StringBuilder sql = new StringBuilder();
            for (int i = 0; i < translator.parameters.Count; i++)
            {
                sql.AppendFormat("DECLARE @p{0} nvarchar(4000) = N'{1}';", i, translator.parameters[i].Replace("'", "''")).AppendLine();
            }
            sql.AppendFormat("SELECT {0} FROM {1}", string.Join(", ", translator.columns), entityName);
            sql.Append(string.Concat(translator.joins));
            if (translator.filters.Count > 0)
            {
                sql.Append(" WHERE " + string.Join(" AND ", translator.filters));
            }
            if (translator.orders.Count > 0)
            {
                sql.Append(" ORDER BY " + string.Join(", ", translator.orders));
            }
            return sql.Append(";").ToString();
        }

        /// <summary>
        /// Adds the columns, joins, filters and orders of an entity or link-entity element whose
        /// rows are named by alias.
        /// </summary>
        void Add(XElement entity, string alias)
        {
            foreach (XElement child in entity.Elements())
            {
                // Other elements are skipped, and the fetch element's top, count, distinct and
                // aggregate attributes are never read, though FetchXML gives them meaning.
                switch (child.Name.LocalName)
                {
                    case "attribute":
                        this.columns.Add(alias + "." + child.Attribute("name").Value);
                        break;
                    case "all-attributes":
                        this.columns.Add(alias + ".*");
                        break;
                    case "link-entity":
                        string linkName = child.Attribute("name").Value;
                        string linkAlias = (string)child.Attribute("alias") ?? linkName;
                        this.joins.Add(string.Format(" {0} JOIN {1} AS {2} ON {2}.{3} = {4}.{5}",
                            (string)child.Attribute("link-type") == "outer" ? "LEFT OUTER" : "INNER",
                            linkName, linkAlias, child.Attribute("from").Value, alias, child.Attribute("to").Value));
                        this.Add(child, linkAlias);
                        break;
                    case "filter":
                        this.filters.Add(this.Filter(child, alias));
                        break;
                    case "order":
                        this.orders.Add(alias + "." + child.Attribute("attribute").Value
                            + ((string)child.Attribute("descending") == "true" ? " DESC" : ""));
                        break;
                }
            }
        }

        string Filter(XElement filter, string alias)
        {
            IEnumerable<string> parts = filter.Elements().Select(child =>
                child.Name.LocalName == "filter" ? this.Filter(child, alias) : this.Condition(child, alias));
            return "(" + string.Join((string)filter.Attribute("type") == "or" ? " OR " : " AND ", parts) + ")";
        }

        string Condition(XElement condition, string alias)
        {
            string operatorName = (string)condition.Attribute("operator");
            string sqlOperator;
            if (operatorName == null || !Operators.TryGetValue(operatorName, out sqlOperator))
            {
                throw new FaultException("Unsupported condition operator: " + operatorName);
            }
            string column = alias + "." + condition.Attribute("attribute").Value;
            if (operatorName.EndsWith("null"))
            {
                return column + " " + sqlOperator;
            }
            this.parameters.Add((string)condition.Attribute("value"));
            return string.Format("{0} {1} @p{2}", column, sqlOperator, this.parameters.Count - 1);
        }
    }
}
