using System;
using System.Collections.Specialized;

namespace VALMEBEX.Server
{
    /// <summary>
    /// Concrete classes supply Parameters. Every getter treats a null collection as "no parameters"
    /// and returns null or default(T) instead of throwing.
    /// </summary>
    public abstract class ParameterArgs : Dynamic
    {
        /// <summary>
        /// Gets the parameters that were bound to the detokenized query string and/or the URL path.
        /// </summary>
        /// <value>
        /// The parameters.
        /// </value>
        public abstract NameValueCollection Parameters { get; set; }

        /// <summary>
        /// Gets the parameter at the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public string GetParameter(int index)
        {
            if (Parameters == null)
                return null;
            // An out-of-range index throws. A key that appears several times comes back with its
            // values joined by commas.
            return Parameters[index];
        }

        /// <summary>
        /// Gets the parameter with the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public string GetParameter(string name)
        {
            if (Parameters == null)
                return null;
            return Parameters[name];
        }

        /// <summary>
        /// Gets the parameter at the specified index, converting it to the specified type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public T GetParameter<T>(int index) where T : struct
        {
            if (Parameters == null)
                return default(T);
            return (T)ParseStructValue<T>(Parameters[index]);
        }

        /// <summary>
        /// Gets the parameter with the specified name, converting it to the specified type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public T GetParameter<T>(string name) where T : struct
        {
            if (Parameters == null)
                return default(T);
            // An absent name reads as null and yields default(T), such as 0 for int. A repeated
            // key such as "1,2" fails to convert.
            return (T)ParseStructValue<T>(Parameters[name]);
        }

        internal static object ParseStructValue<T>(string value) where T : struct
        {
            if (value == null)
                return default(T);

            var type = typeof(T);

            if (type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                type = new System.ComponentModel.NullableConverter(type).UnderlyingType;

            // Enum.Parse is case-sensitive and also accepts numeric text such as "2".
            if (type.IsEnum)
                return Enum.Parse(type, value);

            if (type == typeof(Guid))
                return new Guid(value);

            // Matching is case-insensitive. Other text falls through to Convert.ChangeType, which
            // throws FormatException for anything it cannot read.
            if (type == typeof(bool))
                switch (value.ToLowerInvariant())
                {
                    case "true":
                    case "yes":
                    case "1":
                        return true;

                    case "false":
                    case "no":
                    case "0":
                        return false;
                }

            // Convert.ChangeType uses the current thread culture, so decimal separators in numbers
            // depend on the server's culture.
            return Convert.ChangeType(value, type);
        }
    }
}
