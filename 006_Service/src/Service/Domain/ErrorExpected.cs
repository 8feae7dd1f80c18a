/*
 * Builds a JSON object string by hand that describes an expected value, writing only the members
 * that are set. Scalar members go through AppendIfNotNull, and the list members are handled
 * inline. Each one writes a comma first unless the builder still holds only the opening brace.
 * OneOf nests recursively: each child's own ToJson output is joined with commas inside an array.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Service.Domain
{
	public class ErrorExpected : ErrorBase
	{
		public DataTypes Type { get; protected internal set; }
		public dynamic Value { get; protected internal set; }
		public dynamic GreaterThanOrEqualTo { get; protected internal set; }
		public dynamic GreaterThan { get; protected internal set; }
		public dynamic LessThanOrEqualTo { get; protected internal set; }
		public dynamic LessThan { get; protected internal set; }
		public IEnumerable<string> Enum { get; protected internal set; }
		public IEnumerable<ErrorExpected> OneOf { get; protected internal set; }
		public IEnumerable<string> Flags { get; protected internal set; }

		public override string ToJson()
		{
			var sb = new StringBuilder();
			sb.Append("{");

			// DataTypeString returns null for any unmapped DataTypes value, so the "type" member
			// is then left out entirely.
			AppendIfNotNull(sb, "type", DataTypeString(Type));
			AppendIfNotNull(sb, "value", Value);
			AppendIfNotNull(sb, "greaterThanOrEqualTo", GreaterThanOrEqualTo);
			AppendIfNotNull(sb, "greaterThan", GreaterThan);
			AppendIfNotNull(sb, "lessThanOrEqualTo", LessThanOrEqualTo);
			AppendIfNotNull(sb, "lessThan", LessThan);

			if (Enum != null)
			{
				// A length above 1 means something besides "{" has already been written, so a
				// separator is needed.
				if (sb.Length > 1)
				{
					sb.Append(",");
				}
				// For example, Enum {"a","b"} is written as the array text ["a","b"].
				sb.Append(ToProperty("enum", "[\"" + string.Join("\",\"", Enum) + "\"]"));
			}

			// The Any() check also keeps Aggregate from running on an empty sequence, which would
			// throw.
			if (OneOf != null && OneOf.Any())
			{
				if (sb.Length > 1)
				{
					sb.Append(",");
				}

				sb.Append("\"oneOf\":[");
				var tmpCollection = OneOf.Select(x => x.ToJson());
				sb.Append(tmpCollection.Aggregate((current, next) => current + "," + next));
				sb.Append("]");
			}

			if (Flags != null)
			{
				if (sb.Length > 1)
				{
					sb.Append(",");
				}

				sb.Append(ToProperty("flags", "[\"" + string.Join("\",\"", Flags) + "\"]"));
			}

			sb.Append("}");

			return sb.ToString();
		}

		protected void AppendIfNotNull(StringBuilder sb, string name, dynamic value)
		{
			if (value != null)
			{
				if (sb.Length > 1)
				{
					sb.Append(",");
				}

				sb.AppendFormat("{0}", ToProperty(name, value));
			}
		}

		/// <summary>
		/// Maps each known data type to its lower camel case JSON name.
		/// </summary>
		protected string DataTypeString(DataTypes dataTypes)
		{
			switch (dataTypes)
			{
				case DataTypes.Number:
					return "number";
				case DataTypes.Integer:
					return "integer";
				case DataTypes.String:
					return "string";
				case DataTypes.Boolean:
					return "boolean";
				case DataTypes.Date:
					return "date";
				case DataTypes.DateTime:
					return "dateTime";
				case DataTypes.Object:
					return "object";
				default:
					return null;
			}
		}
	}
}
