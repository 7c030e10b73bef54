/*
 * Holds where the model is published and builds the publish request body from it. Body merges
 * these choices with the material finishes, an optional start pose and the stops.
 */
using System.Collections.Generic;

namespace Pritanex.RhinoPlugin
{
    /// <summary>Where vrtPublish puts the model. "+" for Tour, Space or Style asks for a new one, named by its title.</summary>
    internal class PublishTarget
    {
        public bool Existing, UseStart, UseStops;
        public string Tour = "+", Space = "+", Style = "+";
        public string Title = "", SpaceTitle = "", StyleTitle = "";

        public Dictionary<string, object> Body(string lang, Dictionary<string, string> finishes, Dictionary<string, object> start, List<object> stops, string defaultTitle)
        {
            // When Existing is false, tour is sent as "+", so a new tour is made. An empty Title
            // falls back to defaultTitle.
            var body = new Dictionary<string, object>
            {
                { "lang", lang }, { "tour", Existing ? Tour : "+" }, { "title", string.IsNullOrEmpty(Title) ? defaultTitle : Title },
                { "space", Space }, { "spaceTitle", SpaceTitle }, { "style", Style }, { "styleTitle", StyleTitle }, { "finishes", finishes }
            };
            // The start is left out when it is null, even with UseStart set; stops are sent
            // whenever UseStops is set, even if null.
            if (UseStart && start != null) body["start"] = start;
            if (UseStops) body["stops"] = stops;
            return body;
        }
    }
}
