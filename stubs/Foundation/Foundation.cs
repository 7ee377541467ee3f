// Stand-in for the part of Xamarin.Mac's Foundation namespace that the connector's services call:
// NSObject, NSString, NSDictionary read from plist files and NSBundle.MainBundle's Info.plist.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Foundation
{
    public class NSObject
    {
    }

    public class NSString : NSObject
    {
        private readonly string _value;

        public NSString(string value)
        {
            _value = value;
        }

        public static implicit operator string(NSString value) => value?._value;

        public override string ToString() => _value;
    }

    /// <summary>
    /// The top-level dictionary of an XML plist file; values are kept as strings.
    /// </summary>
    public class NSDictionary : NSObject
    {
        private readonly Dictionary<string, NSObject> _items;

        private NSDictionary(Dictionary<string, NSObject> items)
        {
            _items = items;
        }

        public NSObject this[string key] => _items.TryGetValue(key, out var value) ? value : null;

        public static NSDictionary FromFile(string path)
        {
            if (!File.Exists(path))
                return null;

            var nodes = XDocument.Load(path).Root.Element("dict").Elements().ToList();
            var items = new Dictionary<string, NSObject>();
            for (var i = 0; i + 1 < nodes.Count; i += 2)
                items[nodes[i].Value] = new NSString(nodes[i + 1].Name == "true" || nodes[i + 1].Name == "false" ? nodes[i + 1].Name.LocalName : nodes[i + 1].Value);
            return new NSDictionary(items);
        }
    }

    /// <summary>
    /// The main bundle is the program's folder, its Info.plist beside the program.
    /// </summary>
    public class NSBundle : NSObject
    {
        private readonly NSDictionary _infoDictionary;

        private NSBundle(string folder)
        {
            _infoDictionary = NSDictionary.FromFile(Path.Combine(folder, "Info.plist"));
        }

        public static NSBundle MainBundle { get; } = new NSBundle(AppDomain.CurrentDomain.BaseDirectory);

        public NSObject ObjectForInfoDictionary(string key) => _infoDictionary?[key];
    }
}
