using System.Globalization;
using Messenger.Models;
using Microsoft.AspNetCore.Mvc;

namespace Messenger.Controllers
{
    /// <summary>
    /// Scripts the pages load by URL. Open to everyone, since chat users see the map script inside
    /// notifications.
    /// </summary>
    public class JavaScriptController : Controller
    {
        /// <summary>
        /// indexOfJs=select2 starts select2 on every .select-search, with tags and allowClear
        /// taken from its data-tags and data-allow-clear attributes.
        /// </summary>
        public IActionResult SimpleJs(string indexOfJs)
        {
            switch (indexOfJs)
            {
                case "select2":
                    return new JavaScriptResult(@"$(function () {
    $('.select-search').each(function () {
        var el = $(this);
        el.select2({ tags: el.data('tags') === true, allowClear: el.data('allow-clear') === true, placeholder: el.attr('placeholder') || '', width: '100%' });
    });
});");
                default:
                    return new JavaScriptResult("");
            }
        }

        /// <summary>
        /// Draws the point on an OpenLayers map in #map, after setTimeout milliseconds.
        /// </summary>
        public IActionResult Map(int indexOfJs, double Latitude, double Longitude, int setTimeout)
        {
            var lonLat = Longitude.ToString(CultureInfo.InvariantCulture) + ", " + Latitude.ToString(CultureInfo.InvariantCulture);
            return new JavaScriptResult(@"setTimeout(function () {
    var point = ol.proj.fromLonLat([" + lonLat + @"]);
    new ol.Map({
        target: 'map',
        layers: [
            new ol.layer.Tile({ source: new ol.source.OSM() }),
            new ol.layer.Vector({
                source: new ol.source.Vector({ features: [new ol.Feature(new ol.geom.Point(point))] }),
                style: new ol.style.Style({ image: new ol.style.Circle({ radius: 7, fill: new ol.style.Fill({ color: 'red' }), stroke: new ol.style.Stroke({ color: 'white', width: 2 }) }) })
            })
        ],
        view: new ol.View({ center: point, zoom: 15 })
    });
}, " + setTimeout + ");");
        }
    }
}
