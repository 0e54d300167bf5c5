/*
 * Turns a predicate expression over T into JSON text and back with Json.NET, with no embedded type
 * names. The conversion uses an ExpressionJsonConverter given the assembly that declares T. Both
 * directions build their settings through GetDefaultSettings, and each call runs its work inside
 * Task.Run.
 */
using Newtonsoft.Json;
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using com.galnotia.sw.core.system.runtime.serialization.json;

namespace com.galnotia.sw.core.system.linq.expressions.expression
{
    /// <summary>
    /// Expression Type Converter
    /// </summary>
    public class Converter
    {
        public Converter()
        {
        }

        /// <summary>
        /// Serialize expression to string
        /// </summary>
        public static async Task<string> SerializeAsync<T>(Expression<Func<T, bool>> Expression)
        {
            return await Task.Run(async () =>
            {
                var settings = await GetDefaultSettings<T>();
                return JsonConvert.SerializeObject(Expression, settings);
            });
        }

        /// <summary>
        /// Deserialize string to expression
        /// </summary>
        public static async Task<Expression<Func<T, bool>>> DeserializeAsync<T>(string SerializedData)
        {
            return await Task.Run(async () =>
            {
                var settings = await GetDefaultSettings<T>();
                // Malformed JSON makes JsonConvert throw, and the exception reaches the awaiting
                // caller.
                return JsonConvert.DeserializeObject<Expression<Func<T, bool>>>(SerializedData, settings);
            });
        }

        /// <summary>
        /// Get default JsonSerializerSetting
        /// </summary>
        private static async Task<JsonSerializerSettings> GetDefaultSettings<T>()
        {
            return await Task.Run(() =>
            {
                // Built anew on each call, so no settings object is shared or cached between
                // conversions.
                return new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.None,
                    Converters = { new ExpressionJsonConverter(Assembly.GetAssembly(typeof(T))) }
                };
            });
        }
    }
}
