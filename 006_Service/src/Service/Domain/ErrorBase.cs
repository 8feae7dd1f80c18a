/*
 * Builds error JSON by hand. Error writes errorCode and, when details exist, nests the JSON from
 * ErrorDetails. ErrorDetails always writes "in", then adds "at", "expected" and "default" only
 * when they are non-null. Every pair goes through ToProperty, which leaves numbers unquoted. It
 * also leaves strings that start with "{" or "[" unquoted, so nested JSON is embedded as it is.
 */
namespace Service.Domain
{
    public abstract class ErrorBase
    {
        public abstract string ToJson();

        public string ToProperty(string name, dynamic value)
        {
            // Only these four numeric types count; a long or decimal falls through and is written
            // in quotes.
            bool isNumeric = (value is uint || value is int || value is float || value is double);

            // The dynamic StartsWith calls run only after "value is string" succeeds, because of
            // short-circuit evaluation.
            if (isNumeric || (value is string && (value.StartsWith("{")
               || value.StartsWith("[")))) // numbers, JSON objects and arrays are written without quotes
            {
                // ToProperty("code", 5) gives "code":5, and ToProperty("x", "{\"a\":1}") gives
                // "x":{"a":1}.
                return string.Format("\"{0}\":{1}", name, value);
            }

            // plain string, add the quotes
            return string.Format("\"{0}\":\"{1}\"", name, value);
        }
    }

    public class Error : ErrorBase
    {
        public string ErrorCode { protected internal set; get; }

        public ErrorDetails ErrorDetails { protected internal set; get; }

        public override string ToJson()
        {
            // With no details the result is just {"errorCode":"..."}; the doubled braces are
            // format escapes for a literal brace.
            if (ErrorDetails == null)
                return string.Format("{{{0}}}", ToProperty("errorCode", ErrorCode));

            // ErrorDetails.ToJson always starts with "{", so ToProperty embeds it without quotes.
            return string.Format("{{{0},{1}}}", ToProperty("errorCode", ErrorCode), ToProperty("errorDetails", ErrorDetails.ToJson()));
        }
    }

    public class ErrorDetails : ErrorBase
    {
        /// <summary>
        /// Source of mistake.
        /// </summary>
        public Parts In { protected internal set; get; }

        /// <summary>
        /// Parameter that has mistake
        /// </summary>
        public string At { protected internal set; get; }

        /// <summary>
        /// What is expected
        /// </summary>
        public ErrorExpected Expected { protected internal set; get; }

        /// <summary>
        /// What has been tried to set
        /// </summary>
        public object Default { protected internal set; get; }

        public override string ToJson()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{");
            // If PartString returns null, ToProperty takes the quoted branch and formats null as
            // empty, giving "in":"".
            sb.AppendFormat("{0}", ToProperty("in", this.PartString(In)));
            if (At != null)
            {
                sb.AppendFormat(",{0}", ToProperty("at", At));
            }
            if (Expected != null)
            {
                // The JSON from Expected is embedded bare only if it begins with "{" or "[";
                // otherwise it is quoted.
                sb.AppendFormat(",{0}", ToProperty("expected", Expected.ToJson()));
            }
            if (Default != null)
            {
                // A boxed int here is written bare; any other object is written through its string
                // form, and quoted unless it is a string starting with "{" or "[".
                sb.AppendFormat(",{0}", ToProperty("default", Default));
            }
            sb.Append("}");

            return sb.ToString();
        }

        protected string PartString(Parts parts)
        {
            // Maps each request part to the lowercase name used in the JSON; any other value gives
            // null.
            switch (parts)
            {
                case Parts.QueryString:
                    return "querystring";
                case Parts.Headers:
                    return "headers";
                case Parts.Body:
                    return "body";
                default:
                    return null;
            }
        }
    }
}
