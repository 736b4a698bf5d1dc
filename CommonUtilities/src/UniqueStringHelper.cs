/*
 * Produces unique strings from a stream of possibly repeated names. The first sight of a name
 * returns it unchanged and records it. Each repeat gets a differentiator (a running count, a fresh
 * GUID or the UTC time) placed into the mask at every asterisk, then prepended or appended before
 * the extension. Counts and used GUIDs are held per instance until reset.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Contracts;
using IO = Contracts.IO;

namespace Common.Utilities
{
    public class UniqueStringHelper
    {
        public enum Differentiator
        {
            DuplicateCount,
            Guid,
            UtcDateTime
        }

        public enum Behaviour
        {
            Prepend,
            Append
        }

        private readonly Regex _differentiator_regex_mask;
        private readonly Differentiator _differentiator;
        private readonly string _mask;
        private readonly Behaviour _behaviour;
        private readonly Dictionary<string, int> _unique_count;
        private readonly HashSet<Guid> _processed_guid;

        public UniqueStringHelper()
            : this(Differentiator.DuplicateCount, " (*)", Behaviour.Append)
        {
        }
        /// <summary>
        /// The mask must contain at least one '*', otherwise an ArgumentException is thrown. Every
        /// asterisk in the mask is replaced with the differentiator text.
        /// </summary>
        public UniqueStringHelper(Differentiator value, string value_mask, Behaviour option)
        {
            _differentiator_regex_mask = new Regex(@"\*");
            if (!_differentiator_regex_mask.IsMatch(value_mask))
            {
                throw new ArgumentException("Should contain at least one (1) asterisk (*) character.", nameof(value_mask));
            }
            _differentiator = value;
            _mask = value_mask;
            _behaviour = option;
            _unique_count = new Dictionary<string, int>();
            _processed_guid = new HashSet<Guid>();
        }

        /// <summary>
        /// Returns a unique value. This maintains an internal memory of the supplied arguments.
        /// </summary>
        public string TrackAndEnsureUnique(string value)
        {
            // Lookups are case-sensitive. The returned modified name is not recorded itself; only
            // the original name's count moves.
            if (!_unique_count.ContainsKey(value))
            {
                _unique_count.Add(value, 1);
                return value;
            }

            // The differentiator is applied to the name without its extension, and the extension
            // is added back afterwards. With the defaults, "report.pdf" seen a second time gives
            // "report (1).pdf".
            var temp_value = IO.Path.GetFileNameWithoutExtension(value);
            var final_value = GetUniqueValue(temp_value, value);
            var extension = IO.Path.GetExtension(value);
            if (!string.IsNullOrWhiteSpace(extension))
            {
                final_value += extension;
            }
            return final_value;
        }

        public void ResetTracking()
        {
            _unique_count.Clear();
            _processed_guid.Clear();
        }
        /// <summary>
        /// Only the count for this value is removed; GUIDs already issued stay reserved until the
        /// full ResetTracking.
        /// </summary>
        public void ResetTracking(string value)
        {
            if (_unique_count.ContainsKey(value))
            {
                _unique_count.Remove(value);
            }
        }

        private string GetUniqueValue(string value_to_modify, string original_value)
        {
            var info = GetDifferentiatorString(original_value);
            switch (_behaviour)
            {
                case Behaviour.Prepend:
                    // With mask "* - ", a repeated "report.pdf" gives "1 - " + "report", and the
                    // extension then makes it "1 - report.pdf".
                    return info + value_to_modify;
                case Behaviour.Append:
                    return value_to_modify + info;
                default:
                    throw new NotImplementedException($"{_behaviour} not expected.");
            }
        }
        private string GetDifferentiatorString(string original_value)
        {
            string value;
            switch (_differentiator)
            {
                case Differentiator.DuplicateCount:
                    // Post-increment uses the stored count before raising it. A first repeat reads
                    // 1 and stores 2; the next repeat reads 2, giving " (1)" and then " (2)".
                    value = $"{_unique_count[original_value]++}";
                    break;
                case Differentiator.Guid:
                    var guid_value = Guid.NewGuid();
                    // A new GUID is drawn until it differs from every one issued since the last
                    // full reset, and is then recorded.
                    while (_processed_guid.Contains(guid_value))
                    {
                        guid_value = Guid.NewGuid();
                    }
                    value = $"{guid_value}";
                    _processed_guid.Add(guid_value);
                    break;
                case Differentiator.UtcDateTime:
                    // The "O" round-trip format includes fractional seconds, and any '*' in the
                    // mask is replaced with this text.
                    value = DateTime.UtcNow.ToString("O");
                    break;
                default:
                    throw new NotImplementedException($"{_differentiator} not expected.");
            }
            return _differentiator_regex_mask.Replace(_mask, value);
        }
    }
}
