using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>
    /// Reads and writes the views stored in a pl_/d365icons/{user}/{table}/data.xml web resource: a
    /// JSON array of ViewV2, whose rows are RowCustomV2 when Custom is true and RowLegacyV2 otherwise.
    /// </summary>
    public static class ViewConfigurationCodec
    {
        public static List<ViewV2> ReadResource(string content)
        {
            var views = SimpleJson.DeserializeObject(content) as JsonArray ?? throw new SerializationException("The view configuration must be a JSON array of views.");
            return views.Select(ReadView).ToList();
        }

        public static string WriteView(ViewV2 view)
        {
            return SimpleJson.SerializeObject(view);
        }

        /// <summary>
        /// Puts the view submitted in json in place of the stored view with the same ViewId, or adds
        /// it. Its identity comes from input and userId; it keeps its stored ViewNumber, or takes one
        /// more than the highest stored.
        /// </summary>
        public static string Merge(string oldContent, string json, InputSave input, Guid userId)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return oldContent;
            }
            var views = ReadResource(oldContent);
            var view = ReadView(SimpleJson.DeserializeObject(json));
            view.ViewId = Guid.Parse(input.ViewId).ToString("D").ToUpper();
            view.ViewType = input.ViewType;
            view.EntityName = input.EntityName;
            view.OwnerId = userId.ToString("D");
            view.SchemaVersion = 2;
            var index = views.FindIndex(x => x.ViewId == view.ViewId);
            if (index >= 0)
            {
                view.ViewNumber = views[index].ViewNumber;
                views[index] = view;
            }
            else
            {
                view.ViewNumber = views.Count == 0 ? 1 : views.Max(x => x.ViewNumber) + 1;
                views.Add(view);
            }
            return SimpleJson.SerializeObject(views);
        }

        /// <summary>
        /// RowV2 is abstract, so the rows are taken out of the parsed object and each is read as
        /// the row class its Custom flag names.
        /// </summary>
        private static ViewV2 ReadView(object value)
        {
            var json = value as JsonObject ?? throw new SerializationException("A view must be a JSON object.");
            var rows = json.TryGetValue("Rows", out object rowsValue) ? rowsValue : null;
            json.Remove("Rows");
            var view = SimpleJson.DeserializeObject<ViewV2>(SimpleJson.SerializeObject(json));
            if (rows != null)
            {
                var rowItems = rows as JsonArray ?? throw new SerializationException("Rows must be a JSON array.");
                view.Rows = rowItems.Select(ReadRow).ToList();
            }
            return view;
        }

        private static RowV2 ReadRow(object value)
        {
            var row = value as JsonObject ?? throw new SerializationException("A row must be a JSON object.");
            var text = SimpleJson.SerializeObject(row);
            if (row.TryGetValue("Custom", out object custom) && Equals(custom, true))
            {
                return SimpleJson.DeserializeObject<RowCustomV2>(text);
            }
            return SimpleJson.DeserializeObject<RowLegacyV2>(text);
        }
    }
}
