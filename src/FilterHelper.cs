/*
 * Decides whether an object passes a text filter, either by an exact property=value test or by
 * matching a case-insensitive regular expression against the joined values of a list of property
 * paths. Values are read by reflection through GetPropertyValue, and collection properties named
 * with a slash are expanded element by element through GetValuesFromList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;

using ReSI.Models;
using ReSI.SSH;

namespace ReSI {
    public class FilterHelper {
        public static bool Filter<T>(T @object, string[] properties, string filterstring) {
            if (string.IsNullOrEmpty(filterstring)) return true;
            // Only the text around the first '=' counts: for a=b=c the property is a and the value
            // b. The property is looked up on the object itself, without dotted paths, and the
            // match is an exact, case-sensitive string comparison.
            if (filterstring.Contains("=")) {
                var property = filterstring.Split('=')[0];
                var value = filterstring.Split('=')[1];
                Logging.Debug("Searching for property {0} == {1}", property, value);
                var foundvalue = GetPropertyValue(@object, property);
                if (foundvalue != null) Logging.Debug("Found Value {0} for Property {1}", foundvalue, property);

                return (foundvalue != null) && (foundvalue.ToString() == value);
            }

            Regex regex;
            try {
                // A filter text that is not a valid pattern lets every object pass.
                regex = new Regex(filterstring, RegexOptions.IgnoreCase);
            }
            catch (Exception) {
                // ignore exception
                return true;
            }

            var filterlist = new List<object>();

            foreach (var property in properties) {
                var keys = new List<string>();
                var subproperty = property;
                // Property contains Additional keys 
                // Split and Initialize keys List
                bool containsadditionalkeys = false;
                if (subproperty.Contains("/")) {
                    // A spec such as List/A.B,C reads the top-level property List and walks path
                    // A.B and then C on each of its elements; the part before the slash is not
                    // split on dots.
                    keys = subproperty.Split('/')[1].Split(',').ToList();
                    subproperty = subproperty.Split('/')[0];
                    containsadditionalkeys = true;
                }
                // split multiple properties (e.g. for sub-properties)
                else {
                    // Walks a dotted path one property at a time; a null anywhere yields null,
                    // which string.Join later turns into an empty piece.
                    var result = subproperty.Split('.').Aggregate((object)@object, GetPropertyValue);
                    filterlist.Add(result);
                }

                // check for keys
                if (containsadditionalkeys) {
                    var value = GetPropertyValue(@object, subproperty);
                    // Only these two collection types are expanded; any other value under a slash
                    // spec adds nothing.
                    if (value is ObservableCollection<SshForwarding>) {
                        GetValuesFromList(value as ObservableCollection<SshForwarding>, filterlist, keys);
                    }
                    if (value is ObservableCollection<Fuser>) {
                        GetValuesFromList(value as ObservableCollection<Fuser>, filterlist, keys);
                    }
                }
            }

            // Values are joined with spaces, so the pattern can also match across neighbouring
            // values.
            var propertystring = string.Join(" ", filterlist);
            return regex.IsMatch(propertystring);
        }

        private static object GetPropertyValue<T>(T @object, string property) {
            var info = @object?.GetType().GetProperty(property);
            return info?.GetValue(@object, null);
        }

        private static void GetValuesFromList<T>(IList<T> sourcelist, List<object> targetlist, List<string> keys) {
            foreach (var liststeps in keys.Select(key => key.Split('.'))) {
                // Get Properties for additional keys
                targetlist.AddRange(
                    sourcelist.Select(o => liststeps.Aggregate((object)o, GetPropertyValue))
                              .Where(listsubobj => listsubobj != null)
                              .Select(listsubobj => listsubobj.ToString()));
            }
        }
    }
}
