// Stand-in for the Graph mail service's $filter: the part of OData that the connector sends,
// evaluated on the stored messages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Graph;

namespace GraphServer
{
    /// <summary>
    /// Parses and / or / not, parentheses, receivedDateTime comparisons and
    /// singleValueExtendedProperties/Any(ep: ...) over ep/id, ep/value and
    /// cast(ep/value, Edm.Int32). A condition gets the message and the extended property that an
    /// enclosing Any binds, or null.
    /// </summary>
    internal class MessageFilter
    {
        private readonly List<string> _tokens;
        private int _position;

        private MessageFilter(string filter)
        {
            _tokens = Regex.Matches(filter, @"'(?:[^']|'')*'|[(),]|[^\s(),']+").Select(match => match.Value).ToList();
        }

        public static Func<Message, bool> Parse(string filter)
        {
            var parser = new MessageFilter(filter);
            var condition = parser.Or();
            if (parser._position < parser._tokens.Count)
                throw new FormatException("Unexpected '" + parser._tokens[parser._position] + "' in $filter");
            return message => condition(message, null);
        }

        private string Next()
        {
            return _position < _tokens.Count ? _tokens[_position++] : throw new FormatException("Unexpected end of $filter");
        }

        private bool Accept(string token)
        {
            if (_position >= _tokens.Count || !_tokens[_position].Equals(token, StringComparison.OrdinalIgnoreCase))
                return false;
            _position++;
            return true;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
                throw new FormatException("Expected '" + token + "' in $filter");
        }

        private Func<Message, SingleValueLegacyExtendedProperty, bool> Or() => Chain("or", And);

        private Func<Message, SingleValueLegacyExtendedProperty, bool> And() => Chain("and", Unary);

        private Func<Message, SingleValueLegacyExtendedProperty, bool> Chain(string keyword, Func<Func<Message, SingleValueLegacyExtendedProperty, bool>> operand)
        {
            var left = operand();
            while (Accept(keyword))
            {
                var first = left;
                var second = operand();
                left = keyword == "or" ? (message, property) => first(message, property) || second(message, property)
                    : (message, property) => first(message, property) && second(message, property);
            }
            return left;
        }

        private Func<Message, SingleValueLegacyExtendedProperty, bool> Unary()
        {
            if (Accept("not"))
            {
                var inner = Unary();
                return (message, property) => !inner(message, property);
            }
            if (Accept("("))
            {
                var inner = Or();
                Expect(")");
                return inner;
            }
            string left = Next();
            if (left.EndsWith("/any", StringComparison.OrdinalIgnoreCase))
            {
                Expect("(");
                Next(); // the range variable, "ep:"
                var inner = Or();
                Expect(")");
                return (message, property) => message.SingleValueExtendedProperties?.Any(extended => inner(message, extended)) == true;
            }
            if (left.Equals("cast", StringComparison.OrdinalIgnoreCase))
            {
                Expect("(");
                Next();
                Expect(",");
                Next();
                Expect(")");
            }
            string op = Next().ToLowerInvariant();
            string right = Next();
            string value = right.StartsWith('\'') ? right[1..^1].Replace("''", "'") : right;
            // A FormatException from this parser ends the request with a 500 here. Graph answers a
            // $filter it cannot take with a 400 error body.
            Func<Message, SingleValueLegacyExtendedProperty, int?> compare = left.ToLowerInvariant() switch
            {
                "receiveddatetime" => (message, property) => message.ReceivedDateTime?.CompareTo(DateTimeOffset.Parse(value, CultureInfo.InvariantCulture)),
                "ep/id" => (message, property) => string.Compare(property.Id, value, StringComparison.OrdinalIgnoreCase),
                "ep/value" => (message, property) => string.CompareOrdinal(property.Value, value),
                "cast" => (message, property) => int.TryParse(property.Value, out int number) ? number.CompareTo(int.Parse(value)) : null,
                _ => throw new FormatException("Unsupported property '" + left + "' in $filter")
            };
            return (message, property) => compare(message, property) is int result && op switch
            {
                "eq" => result == 0,
                "ne" => result != 0,
                "lt" => result < 0,
                "le" => result <= 0,
                "gt" => result > 0,
                "ge" => result >= 0,
                _ => throw new FormatException("Unsupported operator '" + op + "' in $filter")
            };
        }
    }
}
