/*
 * Turns strongly typed property lambdas into colon-separated configuration keys. It also
 * normalizes raw string values into canonical numeric or date text, returning null when a value
 * does not parse. A configuration source hands each builder a new V5ConfigurationProvider made
 * from a stored root path and logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.SzcCli.ConfigurationMigration
{
    public static class ConfigurationMigrationUtils
    {
        public static string PropertyPath<TModel, U>(string rootName, Expression<Func<TModel, U>> expression)
        {
            return PropertyPath<TModel>(rootName, expression.Body);
        }

        public static string PropertyPath<TModel>(string rootName, Expression<Func<TModel, object>> expression)
        {
            return PropertyPath<TModel>(rootName, expression.Body);
        }

        public static string PropertyPath<TModel>(string rootName, Expression expression)
        {
            // A lambda typed to return object wraps a value-type member in a Convert node, so the
            // member access has to be unwrapped from that node first.
            var memberExpression = expression.NodeType switch
            {
                ExpressionType.Convert or ExpressionType.ConvertChecked => (expression as UnaryExpression)?.Operand as MemberExpression,
                _ => expression as MemberExpression
            };

            if (memberExpression != null)
            {
                // Example: rootName "Root" and x => x.A.B give "Root:A:B"; with a null rootName
                // the model type's name becomes the first segment.
                return (rootName ?? typeof(TModel).Name) + ":" + string.Join(":", PropertyPathFragments<TModel>(memberExpression));
            }

            throw new InvalidOperationException($"Expression should target Properties only. Expression used: {expression}");
        }

        internal static IEnumerable<string> PropertyPathFragments<TModel>(MemberExpression expr)
        {
            if (expr != null)
            {
                // Recurses toward the lambda parameter, which is not a MemberExpression, so the
                // recursion ends with an empty list and names are appended innermost first, giving
                // A then B.
                return PropertyPathFragments<TModel>((expr.Expression as MemberExpression)).Append(expr.Member.Name);
            }

            return new List<string>().AsReadOnly();
        }

        public static string EnsureInt(this string value)
        {
            int result;
            if (!int.TryParse(value, out result))
            {
                return null;
            }

            return result.ToString();
        }

        public static string EnsureDouble(this string value)
        {
            double result;
            if (!double.TryParse(value, out result))
            {
                return null;
            }

            // Parses and formats with the current culture; F3 keeps three decimals, so 2.5 becomes
            // 2.500.
            return result.ToString("F3");
        }

        public static string EnsureLong(this string value)
        {
            long result;
            if (!long.TryParse(value, out result))
            {
                return null;
            }

            return result.ToString();
        }

        public static string EnsureDateTime(this string value)
        {
            DateTime result;
            if (!DateTime.TryParse(value, out result))
            {
                return null;
            }

            return result.ToString();
        }
    }

    public class V5ConfigurationSource : IConfigurationSource
    {
        private readonly ILogger _logger;
        private readonly string _rootConfigPath;

        public V5ConfigurationSource(string rootConfigPath, ILogger logger)
        {
            _rootConfigPath = rootConfigPath;
            _logger = logger;
        }

        /// <summary>
        /// The builder argument is not used; each call creates a new provider.
        /// </summary>
        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new V5ConfigurationProvider(_rootConfigPath, _logger);
        }
    }
}
