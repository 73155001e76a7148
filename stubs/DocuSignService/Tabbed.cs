// Part of the stand-in for DocuSign's eSignature REST service: reads and changes the members that
// all tab and recipient models of the SDK share by name, and reads the text of a document.
namespace DocuSignService
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;
    using DocuSign.eSign.Model;

    internal static class Tabbed
    {
        public static object Value(object model, string name)
        {
            return model?.GetType().GetProperty(name)?.GetValue(model);
        }

        public static string Get(object model, string name)
        {
            return Value(model, name) as string;
        }

        public static void Set(object model, string name, object value)
        {
            model.GetType().GetProperty(name)?.SetValue(model, value);
        }

        /// <summary>Every tab, with the radio buttons of a radio group in place of the group.</summary>
        public static IEnumerable<object> All(Tabs tabs)
        {
            return Lists(tabs).SelectMany(l => l.list.Cast<object>())
                .SelectMany(t => t is RadioGroup g ? (IEnumerable<object>)g.Radios ?? new object[0] : new[] { t });
        }

        /// <summary>Appends the tabs that carry no error to the stored tabs.</summary>
        public static void AddValid(Tabs stored, Tabs tabs)
        {
            foreach (var (property, list) in Lists(tabs))
            {
                var target = (IList)property.GetValue(stored) ?? (IList)Activator.CreateInstance(property.PropertyType);
                foreach (object tab in list)
                {
                    if (tab is RadioGroup group)
                        group.Radios = group.Radios?.Where(r => r.ErrorDetails == null).ToList();
                    if (Value(tab, "ErrorDetails") == null && !(tab is RadioGroup empty && (empty.Radios == null || empty.Radios.Count == 0)))
                        target.Add(tab);
                }
                property.SetValue(stored, target);
            }
        }

        public static void Remove(Tabs tabs, HashSet<string> tabIds)
        {
            foreach (var (_, list) in Lists(tabs))
            {
                foreach (object tab in list.Cast<object>().ToList())
                {
                    if (tab is RadioGroup group)
                        group.Radios?.RemoveAll(r => tabIds.Contains(r.TabId));
                    else if (tabIds.Contains(Get(tab, "TabId")))
                        list.Remove(tab);
                }
            }
        }

        private static IEnumerable<(System.Reflection.PropertyInfo property, IList list)> Lists(Tabs tabs)
        {
            if (tabs == null)
                return Enumerable.Empty<(System.Reflection.PropertyInfo, IList)>();
            return typeof(Tabs).GetProperties()
                .Where(p => typeof(IList).IsAssignableFrom(p.PropertyType))
                .Select(p => (p, (IList)p.GetValue(tabs)))
                .Where(pair => pair.Item2 != null)
                .ToList();
        }

        /// <summary>The text of a document: that of word/document.xml for a .docx, else its bytes read as text.</summary>
        public static string DocumentText(EnvelopeFile document)
        {
            bool docx = string.Equals(document.FileExtension?.TrimStart('.'), "docx", StringComparison.OrdinalIgnoreCase)
                || (document.Name ?? "").EndsWith(".docx", StringComparison.OrdinalIgnoreCase);
            if (docx)
            {
                using (var archive = new ZipArchive(new MemoryStream(document.Bytes)))
                using (var stream = archive.GetEntry("word/document.xml")?.Open())
                {
                    if (stream != null)
                        return string.Concat(XDocument.Load(stream).Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value));
                }
            }
            return Encoding.UTF8.GetString(document.Bytes);
        }
    }
}
