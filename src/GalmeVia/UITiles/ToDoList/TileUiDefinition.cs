/*
 * Holds a tile's UI definition XML, read once from a file property, and republishes it with the
 * room-page and home-page visibility flags rewritten. Update edits the first tile tag with regexes
 * and stores the result in its own cached property, leaving the base XML untouched so each call
 * starts from the original.
 */
using System.Text.RegularExpressions;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace GalmeVia.UITiles.ToDoList
{
    public class TileUiDefinition
    {
        private static readonly Regex TileTag = new Regex("<tile\\b[^>]*>", RegexOptions.IgnoreCase);

        private readonly string _baseXml;
        private readonly CachedPropertyInstance _property;

        public TileUiDefinition(UiDefinitionProperty fileProperty)
        {
            DriverEntityValue? currentValue = fileProperty.GetValue(null, null);
            // A missing value leaves _baseXml null and the cached property empty, and Update then
            // returns null.
            _baseXml = currentValue.HasValue ? currentValue.Value.GetValue<string>() : null;
            _property = new CachedPropertyInstance(fileProperty.Definition, fileProperty.Metadata);
            if (_baseXml != null) _property.Value = new DriverEntityValue(_baseXml);
        }

        public CachedPropertyInstance Property { get { return _property; } }

        public string Update(bool inRoom, bool inHome)
        {
            var match = string.IsNullOrEmpty(_baseXml) ? Match.Empty : TileTag.Match(_baseXml);
            if (!match.Success) return null;

            // With inRoom true and inHome false, showinroompage="x" becomes showinroompage="#true"
            // and showinhomepage="#true" becomes showinhomepage="#false".
            string tag = SetAttribute(SetAttribute(match.Value, "showinroompage", inRoom), "showinhomepage", inHome);
            string xml = _baseXml.Substring(0, match.Index) + tag + _baseXml.Substring(match.Index + match.Length);
            _property.Value = new DriverEntityValue(xml);
            return xml;
        }

        private static string SetAttribute(string tag, string name, bool value)
        {
            // Only the first quoted occurrence is replaced; when the attribute is absent the tag
            // comes back unchanged and no attribute is added.
            return new Regex("\\b" + name + "\\s*=\\s*\"[^\"]*\"", RegexOptions.IgnoreCase)
                .Replace(tag, name + "=\"" + (value ? "#true" : "#false") + "\"", 1);
        }
    }
}
