using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DocuSign.eSign.Model;

namespace DocuSign.eSign.Extension
{
    /// <summary>
    /// Checks of the tabs and recipient results that the envelope calls return.
    /// </summary>
    public static class ErrorDetailsExtensions
    {
        /// <summary>
        /// True when some tab list of the tabs holds a tab.
        /// </summary>
        public static bool HasTabs(this Tabs tabs)
        {
            return TabLists(tabs).Any(list => list.Count > 0);
        }

        /// <summary>
        /// Throws when a tab, or a radio button of a radio group, carries an error.
        /// </summary>
        public static void ThrowErrors(this Tabs tabs)
        {
            var allTabs = TabLists(tabs).SelectMany(list => list.Cast<object>())
                .SelectMany(tab => tab is RadioGroup group ? (IEnumerable<object>)group.Radios ?? new object[0] : new[] { tab });

            ThrowErrors(allTabs.Select(tab => tab?.GetType().GetProperty("ErrorDetails")?.GetValue(tab) as ErrorDetails));
        }

        /// <summary>
        /// Throws when the result of a recipient update carries an error.
        /// </summary>
        public static void ThrowErrors(this RecipientsUpdateSummary summary)
        {
            if (summary?.RecipientUpdateResults != null)
                ThrowErrors(summary.RecipientUpdateResults.Select(result => result?.ErrorDetails));
        }

        private static IEnumerable<IList> TabLists(Tabs tabs)
        {
            if (tabs == null)
                return Enumerable.Empty<IList>();

            return typeof(Tabs).GetProperties()
                .Where(property => typeof(IList).IsAssignableFrom(property.PropertyType))
                .Select(property => property.GetValue(tabs) as IList)
                .Where(list => list != null);
        }

        /// <summary>
        /// The message starts with DS_JSONERROR, the marker the workflow steps look for, followed by
        /// each error code and message.
        /// </summary>
        private static void ThrowErrors(IEnumerable<ErrorDetails> details)
        {
            var errors = details.Where(error => error != null && !string.IsNullOrEmpty(error.ErrorCode) && error.ErrorCode != "SUCCESS")
                .Select(error => error.ErrorCode + ": " + error.Message)
                .ToList();

            if (errors.Count > 0)
                throw new Exception(AutoMergePlugin.DocuSign.DocuSignCore.DS_JSONERROR + " " + string.Join("; ", errors));
        }
    }
}
