/*
 * Turns a small filter language into a Dynamics SDK FilterExpression. Each condition is an
 * attribute name followed by is null, is not null, or a comparison operator with either a
 * digit-only number or a double-quoted string, and conditions may be joined by and.
 * ParseFilterExpression walks the regex matches in order and converts each value through the type
 * mapping for the attribute's metadata type. GetAsCondition then turns the operator text into a
 * ConditionOperator. For example, statecode = 0 and name is not null yields an Equal condition and
 * a NotNull condition.
 */
using CyviRel.EOT.Dynamics.Configuration;
using System;
using System.CodeDom.Compiler;
using System.Resources;

namespace CyviRel.EOT.Dynamics
{
    internal class FilterParser
    {
        /// <summary>
        /// Matches are consumed in sequence by NextMatch, and the regex is not anchored, so text
        /// that fits no condition is skipped rather than rejected. Inside a quoted value, a quote
        /// or backslash must be escaped with a backslash, and the escape is removed from the value.
        /// </summary>
        private const string ConditionParseRegex =
            "\\s*(?<attribute>\\w+)\\s*(?:(?<null>is(?<notnull>\\s+not)?\\s+null)|(?<value>(?<operator>==?|<>|>|<|<=|>=)\\s*(?:(?<number>\\d+)|\"(?<string>(?:\\\\[\"\\\\]|[^\\\\\"])+)\")))(?:\\s+and\\s+)?";

        /// <summary>
        /// Every match adds one condition to the same FilterExpression, so the conditions combine
        /// under that expression's default operator; text with no match returns an empty filter.
        /// </summary>
        public static Microsoft.Xrm.Sdk.Query.FilterExpression
            ParseFilterExpression(string filterString, EntityInfo entityInfo)
        {
            System.Text.RegularExpressions.Regex
                conditionRegex = new System.Text.RegularExpressions.Regex(ConditionParseRegex);
            System.Text.RegularExpressions.Match m = conditionRegex.Match(filterString);
            Microsoft.Xrm.Sdk.Query.FilterExpression
                filter = new Microsoft.Xrm.Sdk.Query.FilterExpression();

            while (m.Success)
            {
                string attribute = m.Groups["attribute"].Value;

                if (m.Groups["null"].Success == true)
                {
                    if (m.Groups["notnull"].Success == true)
                        filter.AddCondition(attribute, Microsoft.Xrm.Sdk.Query.ConditionOperator.NotNull);
                    else
                        filter.AddCondition(attribute, Microsoft.Xrm.Sdk.Query.ConditionOperator.Null);
                }
                else if (m.Groups["value"].Success == true)
                {
                    string operatorString = m.Groups["operator"].Value;
                    string value = "";

                    // Drops each backslash that escapes a quote or a backslash, so a written \"
                    // becomes a plain quote in the value.
                    if (m.Groups["string"].Success == true)
                    {
                        value = System.Text.RegularExpressions.Regex.Replace(m.Groups["string"].Value, "\\\\([\"\\\\])", "$1");
                    }
                    else
                    {
                        // Only unsigned digits can reach here, so a number never carries a sign or
                        // a decimal point.
                        value = m.Groups["number"].Value;
                    }

                    // Get Correct value
                    DynamicsTypeMapping valueMapping;
                    Object correctValue = value;

                    // The text value is converted to the attribute's type by going to the CRM
                    // value and back, using the default column settings from RequestedColumn.Null;
                    // when the type has no mapping, the string itself is used.
                    if (DynamicsTypeMappings.TryGetMapping(entityInfo.GetAttribute(attribute).AttributeType.Value,
                            out valueMapping))
                    {
                        var xrmValue = valueMapping.GetCrmValue(RequestedColumn.Null, null, value);
                        correctValue = valueMapping.GetValue(RequestedColumn.Null, xrmValue);
                    }

                    var condition = GetAsCondition(operatorString);

                    filter.AddCondition(attribute, condition, correctValue);
                }

                m = m.NextMatch();
            }

            return filter;
        }

        private static Microsoft.Xrm.Sdk.Query.ConditionOperator
            GetAsCondition(string conditionString)
        {
            // Both = and == mean Equal; any other text throws ArgumentException.
            switch (conditionString)
            {
                case "=":
                case "==":
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal;
                case "<>":
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.NotEqual;
                case "<":
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.LessThan;
                case "<=":
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.LessEqual;
                case ">":
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.GreaterThan;
                case ">=":
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.GreaterEqual;
                default:
                    throw new ArgumentException($"Unknown condition: {conditionString}");
            }
        }
    }
}
