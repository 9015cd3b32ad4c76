using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.SchemaCompare.Engine
{
    /// <summary>
    /// One sp_addextendedproperty call: the property's name and value, and the object it hangs
    /// on as up to three level type/name pairs (SCHEMA dbo, TABLE Orders, COLUMN Id).
    /// </summary>
    public sealed class ExtendedProperty
    {
        private static readonly string[] Positions =
            { "@name", "@value", "@level0type", "@level0name", "@level1type", "@level1name", "@level2type", "@level2name" };

        public string Name { get; private set; }
        public string Value { get; private set; }
        public string Level0Type { get; private set; }
        public string Level0Name { get; private set; }
        public string Level1Type { get; private set; }
        public string Level1Name { get; private set; }
        public string Level2Type { get; private set; }
        public string Level2Name { get; private set; }

        /// <summary>The property's identity: the object it is on and its name, without case.</summary>
        public string SortKey =>
            string.Join("|", new[] { Level0Type, Level0Name, Level1Type, Level1Name, Level2Type, Level2Name, Name }
                .Select(p => (p ?? "").ToUpperInvariant()));

        /// <summary>False for anything but an EXEC of sp_addextendedproperty, null included.</summary>
        public static bool TryParse(TSqlStatement statement, out ExtendedProperty property)
        {
            property = null;
            if (!(statement is ExecuteStatement exec)
                || !string.Equals(ProcedureName(exec), "sp_addextendedproperty", StringComparison.OrdinalIgnoreCase))
                return false;

            var args = Arguments(exec, Positions).ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase);
            string Arg(string name) => args.TryGetValue(name, out var value) ? value : null;
            property = new ExtendedProperty
            {
                Name = Arg("@name"), Value = Arg("@value"),
                Level0Type = Arg("@level0type"), Level0Name = Arg("@level0name"),
                Level1Type = Arg("@level1type"), Level1Name = Arg("@level1name"),
                Level2Type = Arg("@level2type"), Level2Name = Arg("@level2name"),
            };
            return property.Name != null;
        }

        /// <summary>The object kinds a level-1 type may name, most likely first.</summary>
        public static SchemaObjectType[] OwnerTypes(string level1Type)
        {
            switch ((level1Type ?? "").ToUpperInvariant())
            {
                case "TABLE": return new[] { SchemaObjectType.Table };
                case "VIEW": return new[] { SchemaObjectType.View };
                case "PROCEDURE": return new[] { SchemaObjectType.Procedure };
                case "FUNCTION": return new[] { SchemaObjectType.Function };
                case "TYPE": return new[] { SchemaObjectType.TableType, SchemaObjectType.UserDefinedType };
                case "SEQUENCE": return new[] { SchemaObjectType.Sequence };
                case "SYNONYM": return new[] { SchemaObjectType.Synonym };
                default: return new[] { SchemaObjectType.Table, SchemaObjectType.View, SchemaObjectType.Other };
            }
        }

        /// <summary>The called procedure's own name, without schema; null for EXEC of a string or variable.</summary>
        public static string ProcedureName(ExecuteStatement exec) =>
            (exec?.ExecuteSpecification?.ExecutableEntity as ExecutableProcedureReference)
                ?.ProcedureReference?.ProcedureReference?.Name?.BaseIdentifier?.Value;

        /// <summary>
        /// The call's arguments as (parameter, value) pairs; a positional argument takes its name
        /// from <paramref name="positionalNames"/>. A literal gives its value, anything else its text.
        /// </summary>
        public static List<KeyValuePair<string, string>> Arguments(ExecuteStatement exec, params string[] positionalNames)
        {
            var result = new List<KeyValuePair<string, string>>();
            if (!(exec?.ExecuteSpecification?.ExecutableEntity is ExecutableProcedureReference call))
                return result;
            for (int i = 0; i < call.Parameters.Count; i++)
            {
                var parameter = call.Parameters[i];
                string name = parameter.Variable?.Name ?? (i < positionalNames.Length ? positionalNames[i] : "@" + i);
                string value = parameter.ParameterValue is Literal literal
                    ? (literal is NullLiteral ? null : literal.Value)
                    : parameter.ParameterValue == null ? null : Normalizer.Generate(parameter.ParameterValue);
                result.Add(new KeyValuePair<string, string>(name, value));
            }
            return result;
        }

        /// <summary>The call that adds this property, or updates or drops it with another procedure.</summary>
        public string ToScript(string procedure = "sp_addextendedproperty")
        {
            var sb = new StringBuilder("EXEC sys.").Append(procedure).Append(" @name = ").Append(Literal(Name));
            // Dropping a property takes no value.
            if (!procedure.Equals("sp_dropextendedproperty", StringComparison.OrdinalIgnoreCase))
                sb.Append(", @value = ").Append(Literal(Value));
            void Level(int n, string type, string name)
            {
                if (type != null)
                    sb.Append(", @level").Append(n).Append("type = ").Append(Literal(type))
                      .Append(", @level").Append(n).Append("name = ").Append(Literal(name));
            }
            Level(0, Level0Type, Level0Name);
            Level(1, Level1Type, Level1Name);
            Level(2, Level2Type, Level2Name);
            return sb.ToString();
        }

        private static string Literal(string value) => value == null ? "NULL" : "N'" + value.Replace("'", "''") + "'";
    }
}
