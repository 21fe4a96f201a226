/*
 * Shows a dialog hosting a web map where the user either picks a point or draws a rectangular
 * area, then hands the result back. The constructor stores the starting centre, token, modes and
 * any previous area, builds the page in GetHtml and loads it into a WebView. On confirm, the page
 * script navigates to a shapeui address carrying the result. WebView_DocumentLoading cancels that
 * navigation, parses it into the public properties, sets Confirmed, raises CoordinatesChanged and
 * closes the dialog.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace UI
{
    /// <summary>
    /// Simple map selector dialog that loads Mapbox GL JS in a WebView.
    /// The user picks a location by searching or clicking on the map.
    /// Returns the chosen latitude, longitude and a place name via an
    /// Eto.Forms.Dialog.
    /// </summary>
    public class MapView : Dialog
    {
        /// <summary>
        /// Terrain tile zoom chosen on the page. Until the user moves the slider, each finished
        /// rectangle picks it automatically: counting down from 15, the first zoom at which the box
        /// covers at most 512 by 512 pixels of 256-pixel Web Mercator tiles. A box spanning 3 by 2
        /// tiles at 15 needs 6 tiles and is rejected; at 14 those spans shrink to at most 2 by 2,
        /// which fits, so 14 is sent.
        /// </summary>
        public int TerrainZoom { get; private set; } = 15; // default fixed value, overridden by UI
        /// <summary>
        /// Fed by the topography checkbox, which the page always hides and leaves checked, so a
        /// confirmed import sets this true.
        /// </summary>
        public bool ImportTerrain { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Latitude and Longitude hold the start centre until a confirm; for an area they become
        /// the box midpoint.
        /// </summary>
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public string AccessToken { get; private set; }
        /// <summary>
        /// Initial map zoom written into the page; the constructor fixes it at 12.
        /// </summary>
        public int ZoomLevel { get; private set; }
        /// <summary>
        /// Stays null in location mode. The page labels a drawn box with a rough flat area: the
        /// north-south and east-west spans in radians times 6378137 metres, the east-west span
        /// scaled by the cosine of the middle latitude. A 0.01 by 0.01 degree box at the equator is
        /// about 1113 by 1113 metres, shown as 1.24 km2; areas up to one million square metres show
        /// in m2.
        /// </summary>
        public double[] BBox { get; private set; }       // [south, west, north, east] in decimal degrees
        public bool Confirmed { get; private set; }
        public bool Georeferenced { get; private set; }  // true = use original UTM coordinates
        /// <summary>
        /// Like ImportTerrain, fed by a hidden checkbox that starts checked, so an import confirm
        /// sets this true.
        /// </summary>
        public bool Export3D { get; private set; }       // true = export 3D TXT with elevation

        // Stored BBox + options from a prior import, so the UI reopens with the
        // previously selected area/options.
        private readonly double[] _storedBBox;
        /// <summary>
        /// Used only in import mode with a stored area, to preset the georeference checkbox.
        /// </summary>
        private readonly bool _storedGeoref;
        /// <summary>
        /// Passed to the page in every mode. The script treats 0 as 15 but uses the value as given
        /// when restoring a stored area, and a stored area counts as a user choice, so automatic
        /// zoom leaves it alone until a new first corner is clicked. The slider labels 14 and up
        /// high, 11 to 13 medium, and lower values low.
        /// </summary>
        private readonly int _storedTerrainZoom;

        public MapViewMode ViewMode { get; private set; }
        /// <summary>
        /// Picks which option controls the page shows; only Buildings3D, and any mode GetHtml does
        /// not match, keeps the terrain detail slider visible.
        /// </summary>
        public SiteImportMode SiteMode { get; private set; }

        /// <summary>
        /// Raised just before the dialog closes on a successful confirm, after all result
        /// properties are set.
        /// </summary>
        public event EventHandler CoordinatesChanged;

        public MapView(double latitude, double longitude, string accessToken,
            MapViewMode viewMode = MapViewMode.Import, SiteImportMode siteMode = SiteImportMode.Buildings3D,
            double[] storedBBox = null, bool storedGeoref = false, int storedTerrainZoom = 15)
        {
            ViewMode = viewMode;
            SiteMode = siteMode;
            // A stored area counts only with exactly four values, and is copied so later changes
            // to the caller's array do not move it.
            _storedBBox = (storedBBox != null && storedBBox.Length == 4) ? (double[])storedBBox.Clone() : null;
            _storedGeoref = storedGeoref;
            _storedTerrainZoom = storedTerrainZoom;
            ImportTerrain = true; // default to true, overridden by UI
            // These must be set before GetHtml runs below, since it writes them into the page.
            Latitude = latitude;
            Longitude = longitude;
            AccessToken = accessToken;
            Name = "";
            BBox = null;
            Confirmed = false;
            Georeferenced = false;
            Export3D = false;
            ZoomLevel = 12;

            Title = ViewMode == MapViewMode.SelectLocation
                ? "Welrolor - Select Location"
                : "Welrolor - Select Area to Import";
            ClientSize = new Size(1000, 700);

            // The WebView fills the 1000 by 700 client area, and its context menu is turned off.
            var webView = new WebView
            {
                Width = ClientSize.Width,
                Height = ClientSize.Height,
                BrowserContextMenuEnabled = false
            };
            webView.LoadHtml(GetHtml());
            // Page navigations raise this handler, which is how the script's result reaches the
            // dialog.
            webView.DocumentLoading += WebView_DocumentLoading;

            Content = webView;
        }

        /// <summary>
        /// Intercept the "shapeui:" navigation triggered by the Confirm button.
        /// URL formats: shapeui:south;west;north;east;placeName;boolGeoref;bool3d;boolTopo;terrainZoom
        /// or shapeui:lat;lon;placeName
        /// </summary>
        private void WebView_DocumentLoading(object sender, WebViewLoadingEventArgs e)
        {
            // Only shapeui addresses are handled; other navigations go ahead untouched.
            if (e.Uri.Scheme == "shapeui")
            {
                e.Cancel = true; // Prevent actual navigation

                // Fields are split on semicolons, so the part count picks the format: nine for an
                // area, three for a point. Numbers arrive from the script's toFixed with a dot
                // decimal, which matches the invariant-culture parse.
                string[] parts = e.Uri.LocalPath.Split(';');

                // If the count or any number does not match, nothing is changed and the dialog
                // stays open, though the navigation is still cancelled.
                if (parts.Length == 9 &&
                    double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double s) &&
                    double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double w) &&
                    double.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double n) &&
                    double.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out double ee))
                {
                    BBox = new double[] { s, w, n, ee };
                    // Centre is the box midpoint: south 10 and north 12 give latitude 11.
                    Latitude = (s + n) / 2;
                    Longitude = (w + ee) / 2;
                    // The name comes from a reverse geocoding lookup of the centre. It is the
                    // first result's text when that result is a place, otherwise the text of a
                    // place entry in its context, otherwise the result's own text. It falls back
                    // to Unknown on no results, an empty name or a failed request.
                    Name = parts[4];
                    // Each flag is true only for the exact text 1.
                    Georeferenced = (parts[5] == "1");
                    Export3D = (parts[6] == "1");
                    ImportTerrain = (parts[7] == "1");
                    if (int.TryParse(parts[8], out int tZoom)) TerrainZoom = tZoom;
                    // Confirmed is set before the event so handlers see a finished result.
                    Confirmed = true;
                    CoordinatesChanged?.Invoke(this, EventArgs.Empty);
                    Close();
                }
                else if (parts.Length == 3 &&
                    double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double lat) &&
                    double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double lon))
                {
                    // A point confirm leaves BBox and the import options as they were.
                    Latitude = lat;
                    Longitude = lon;
                    Name = parts[2];
                    Confirmed = true;
                    CoordinatesChanged?.Invoke(this, EventArgs.Empty);
                    Close();
                }
            }
        }

        /// <summary>
        /// Builds the whole page as one string, splicing the token, mode ids, centre, zoom and
        /// stored-area values into the script as literals. Coordinates are printed with the
        /// invariant culture, so they use a dot decimal.
        /// </summary>
        private string GetHtml()
        {
            string lat = Latitude.ToString(CultureInfo.InvariantCulture);
            string lon = Longitude.ToString(CultureInfo.InvariantCulture);
            string token = AccessToken;
            string zoom = ZoomLevel.ToString();
            // location hides the options bar and lets one click place the marker, which confirms
            // as three fields; import draws rectangles and confirms as nine.
            string mode = ViewMode == MapViewMode.SelectLocation ? "location" : "import";
            // Site import mode id passed to JS: decides which UI options to show.
            string siteMode = SiteMode == SiteImportMode.Topography ? "cad2d"
                : (SiteMode == SiteImportMode.Satellite2D ? "satellite2d"
                : (SiteMode == SiteImportMode.Photorealistic3D ? "photoreal" : "buildings3d"));

            // Stored previous import (if any): JS-ready literals for the preselect block.
            string storedBBoxJs = "null";
            string storedGeorefJs = "false";
            string storedZoomJs = _storedTerrainZoom.ToString(CultureInfo.InvariantCulture);
            // In location mode a stored area is ignored, and the script gets null, so nothing is
            // pre-drawn.
            if (ViewMode == MapViewMode.Import && _storedBBox != null)
            {
                // The R format round-trips each double, so the script redraws the exact stored
                // box, for example [10,20,10.5,20.5].
                storedBBoxJs = string.Format(CultureInfo.InvariantCulture, "[{0:R},{1:R},{2:R},{3:R}]",
                    _storedBBox[0], _storedBBox[1], _storedBBox[2], _storedBBox[3]);
                storedGeorefJs = _storedGeoref ? "true" : "false";
                // Recentre on the stored area so it's the first thing the user sees.
                lat = ((_storedBBox[0] + _storedBBox[2]) / 2.0).ToString(CultureInfo.InvariantCulture);
                // With a stored area, the map and marker open over that area's centre rather than
                // the constructor's point.
                lon = ((_storedBBox[1] + _storedBBox[3]) / 2.0).ToString(CultureInfo.InvariantCulture);
            }

            // Once the map loads, the script adds the rectangle source and layers, then redraws
            // and fits any stored area and restores its options. In import mode the first click
            // sets a corner and the second closes the box, with min and max putting it in south,
            // west, north, east order whichever corners were clicked; mouse moves preview the box
            // in between. Escape drops the selection but keeps the zoom, while Clear also resets
            // the zoom to 15. Confirm looks up a place name, then navigates to the shapeui
            // address.
            return @"<!doctype html>
<html lang=""en"">
<head>
<meta charset=""utf-8"" />
<title>Welrolor - Select Area</title>
<meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
<script src=""https://api.tiles.mapbox.com/mapbox-gl-js/v3.2.0/mapbox-gl.js""></script>
<link href=""https://api.tiles.mapbox.com/mapbox-gl-js/v3.2.0/mapbox-gl.css"" rel=""stylesheet"" />
<script src=""https://api.mapbox.com/mapbox-gl-js/plugins/mapbox-gl-geocoder/v5.0.2/mapbox-gl-geocoder.min.js""></script>
<link rel=""stylesheet"" href=""https://api.mapbox.com/mapbox-gl-js/plugins/mapbox-gl-geocoder/v5.0.2/mapbox-gl-geocoder.css"" type=""text/css"" />
<style>
body { margin:0; padding:0; font-family: Helvetica Neue, Arial, sans-serif; }
#map { position:absolute; top:0; bottom:0; width:100%; cursor:crosshair; }
.mapboxgl-ctrl-geocoder--icon-search { display:none; }
.mapboxgl-ctrl-geocoder { line-height:18px; position:relative; background:#fff; width:100%; min-width:240px; z-index:1; border-radius:8px; }
.mapboxgl-ctrl-geocoder .suggestions { font-size:11px; }
.mapboxgl-ctrl-geocoder--icon-close { width:10px; height:10px; fill:#757575 !important; }
.mapboxgl-ctrl-geocoder input[type='text'] { border:none; font-size:11px; padding:10px; height:28px; }
#info-bar { position:absolute; bottom:24px; left:50%; transform:translateX(-50%); background:rgba(255,255,255,0.95); backdrop-filter:blur(8px); border-radius:10px; padding:10px 20px; display:flex; align-items:center; gap:16px; box-shadow:0 2px 12px rgba(0,0,0,0.15); z-index:10; font-size:13px; color:#333; }
#info-bar.has-bbox { background:rgba(230,245,230,0.95); }
#bbox-label { font-weight:500; white-space:nowrap; }
#confirm-btn { background:#2d8a4e; color:white; border:none; border-radius:6px; padding:8px 20px; font-size:13px; font-weight:600; cursor:pointer; display:none; }
#confirm-btn:hover { background:#236b3d; }
#clear-btn { background:transparent; color:#888; border:1px solid #ccc; border-radius:6px; padding:8px 12px; font-size:12px; cursor:pointer; display:none; }
#clear-btn:hover { background:#f5f5f5; color:#333; }
#options-bar { position:absolute; bottom:70px; left:50%; transform:translateX(-50%); background:rgba(255,255,255,0.92); backdrop-filter:blur(8px); border-radius:8px; padding:8px 16px; display:flex; align-items:center; gap:20px; box-shadow:0 2px 8px rgba(0,0,0,0.1); z-index:10; font-size:12px; color:#555; }
.opt-toggle { display:flex; align-items:center; gap:6px; cursor:pointer; user-select:none; }
.opt-toggle input { margin:0; cursor:pointer; }
.opt-divider { border-left:1px solid #ccc; height:20px; }
#zoom-val { min-width:52px; text-align:left; }
</style>
</head>
<body>
<div id=""map""></div>
<div id=""options-bar"">
  <label class=""opt-toggle""><input type=""checkbox"" id=""chk-georef""> Georeferenced (UTM)</label>
  <label class=""opt-toggle""><input type=""checkbox"" id=""chk-3d"" checked> 3D Buildings &amp; Roads</label>
  <label class=""opt-toggle""><input type=""checkbox"" id=""chk-topo"" checked> Import Topography</label>
  <span class=""opt-divider""></span>
  <label class=""opt-toggle"" id=""zoom-control"" style=""gap:8px"">
    Terrain detail: <input type=""range"" id=""zoom-slider"" min=""5"" max=""15"" value=""15"" style=""width:80px;cursor:pointer"">
    <span id=""zoom-val"">15 (high)</span>
  </label>
</div>
<div id=""info-bar"">
  <span id=""bbox-label"">Click two corners on the map to draw a rectangle</span>
  <button id=""clear-btn"" onclick=""clearRect()"">Clear</button>
  <button id=""confirm-btn"" onclick=""confirmSelection()"">Confirm &amp; Import</button>
</div>
<script>
mapboxgl.accessToken = '" + token + @"';
var viewMode = '" + mode + @"';
var map = new mapboxgl.Map({
  container:'map', style:'mapbox://styles/mapbox/light-v11',
  center:[" + lon + "," + lat + @"], zoom:" + zoom + @"
});
var geocoder = new MapboxGeocoder({ accessToken:mapboxgl.accessToken, mapboxgl:mapboxgl, marker:true, placeholder: viewMode==='location' ? 'Search location, then click to place pin' : 'Search location, then draw rectangle' });
map.addControl(geocoder); map.addControl(new mapboxgl.NavigationControl(),'top-right');
var marker = new mapboxgl.Marker({ color: '#2d8a4e' }).setLngLat([" + lon + "," + lat + @"]).addTo(map);

// ── shared state ──
var rectStart=null, currentBBox=null, rectSourceAdded=false;
var selectedLat=null, selectedLng=null, locationConfirmed=false;
var storedBBox = " + storedBBoxJs + @";
var storedGeoref = " + storedGeorefJs + @";
var storedTerrainZoom = " + storedZoomJs + @";

// ── terrain zoom state ──
var terrainZoom = storedTerrainZoom || 15;
var userOverrodeZoom = storedBBox !== null;

// ── init ──
if (viewMode==='location') {
  document.getElementById('options-bar').style.display='none';
  document.getElementById('bbox-label').textContent='Click on the map to select a location';
  document.getElementById('confirm-btn').textContent='Confirm Location';
  document.getElementById('map').style.cursor='crosshair';
}

// ── site import mode: hide the options the chosen mode already decides ──
var siteMode = '" + siteMode + @"';
document.getElementById('chk-3d').parentElement.style.display = 'none';
document.getElementById('chk-topo').parentElement.style.display = 'none';
document.getElementById('zoom-control').style.display = (siteMode === 'buildings3d') ? '' : 'none';
document.querySelector('.opt-divider').style.display = (siteMode === 'buildings3d') ? '' : 'none';

map.on('load',function(){
  map.addSource('rect-src',{ type:'geojson', data:{ type:'FeatureCollection', features:[] } });
  map.addLayer({ id:'rect-fill', type:'fill', source:'rect-src', paint:{'fill-color':'#2d8a4e','fill-opacity':0.15} });
  map.addLayer({ id:'rect-line', type:'line', source:'rect-src', paint:{'line-color':'#2d8a4e','line-width':2,'line-dasharray':[2,2]} });
  rectSourceAdded=true;
  loadStoredBBox();
});

// ── rectangle helpers (import mode only) ──
function setR(c){ if(!rectSourceAdded)return; if(!c){ map.getSource('rect-src').setData({type:'FeatureCollection',features:[]}); return; } map.getSource('rect-src').setData({type:'Feature',geometry:{type:'Polygon',coordinates:[c]}}); }
function mkR(a,b){ return [[a.lng,a.lat],[b.lng,a.lat],[b.lng,b.lat],[a.lng,b.lat],[a.lng,a.lat]]; }
function bboxRing(b){ return [[b[1],b[0]],[b[3],b[0]],[b[3],b[2]],[b[1],b[2]],[b[1],b[0]]]; }
function loadStoredBBox(){
  if(viewMode!=='import' || !storedBBox) return;
  currentBBox=storedBBox.slice();
  setR(bboxRing(currentBBox));
  marker.setLngLat([(currentBBox[1]+currentBBox[3])/2,(currentBBox[0]+currentBBox[2])/2]);
  map.fitBounds([[currentBBox[1],currentBBox[0]],[currentBBox[3],currentBBox[2]]], { padding:80, maxZoom:16 });
  document.getElementById('chk-georef').checked=storedGeoref;
  terrainZoom=storedTerrainZoom;
  document.getElementById('zoom-slider').value=terrainZoom;
  document.getElementById('zoom-val').textContent=terrainZoom + zoomLabel(terrainZoom);
  updateUI();
}

// ── click handler ──
map.on('click',function(e){
  if (viewMode==='location') {
    selectedLat=e.lngLat.lat;
    selectedLng=e.lngLat.lng;
    marker.setLngLat(e.lngLat);
    locationConfirmed=false;
    updateUI();
  } else {
    if(!rectStart){ rectStart=e.lngLat; currentBBox=null; setR(null); userOverrodeZoom=false; updateUI(); }
    else{
      var end=e.lngLat; setR(mkR(rectStart,end));
      var s=Math.min(rectStart.lat,end.lat), n=Math.max(rectStart.lat,end.lat);
      var w=Math.min(rectStart.lng,end.lng), ee=Math.max(rectStart.lng,end.lng);
      currentBBox=[s,w,n,ee]; marker.setLngLat([(w+ee)/2,(s+n)/2]);
      autoZoom(currentBBox);
      rectStart=null; updateUI();
    }
  }
});
map.on('mousemove',function(e){ if(viewMode==='import' && rectStart) setR(mkR(rectStart,e.lngLat)); });
document.addEventListener('keydown',function(e){ if(e.key==='Escape'){ rectStart=null; currentBBox=null; setR(null); selectedLat=null; selectedLng=null; updateUI(); } });

// ── terrain zoom slider ──
document.getElementById('zoom-slider').addEventListener('input', function(ev) {
  terrainZoom = parseInt(ev.target.value);
  userOverrodeZoom = true;
  document.getElementById('zoom-val').textContent = terrainZoom + zoomLabel(terrainZoom);
});

function zoomLabel(z) {
  if (z >= 14) return ' (high)';
  if (z >= 11) return ' (med)';
  return ' (low)';
}

function autoZoom(bbox) {
  if (userOverrodeZoom) return;
  var maxPx = 512 * 512;
  for (var z = 15; z >= 1; z--) {
    var tx1 = lonToTile(bbox[1], z), tx2 = lonToTile(bbox[3], z);
    var ty1 = latToTile(bbox[0], z), ty2 = latToTile(bbox[2], z);
    var tilesX = Math.abs(tx2 - tx1) + 1;
    var tilesY = Math.abs(ty2 - ty1) + 1;
    if (tilesX * 256 * tilesY * 256 <= maxPx) {
      terrainZoom = z;
      document.getElementById('zoom-slider').value = z;
      document.getElementById('zoom-val').textContent = z + zoomLabel(z);
      return;
    }
  }
  terrainZoom = 1;
  document.getElementById('zoom-slider').value = 1;
  document.getElementById('zoom-val').textContent = '1 (low)';
}

function lonToTile(lon, z) { return Math.floor((lon + 180) / 360 * (1 << z)); }
function latToTile(lat, z) {
  var r = lat * Math.PI / 180;
  return Math.floor((1 - Math.log(Math.tan(r) + 1 / Math.cos(r)) / Math.PI) / 2 * (1 << z));
}

// ── UI update ──
function updateUI(){
  var lb=document.getElementById('bbox-label'), cb=document.getElementById('confirm-btn'), cl=document.getElementById('clear-btn'), bar=document.getElementById('info-bar');
  if (viewMode==='location') {
    if(selectedLat!==null) {
      lb.textContent='Location: '+selectedLat.toFixed(5)+', '+selectedLng.toFixed(5);
      cb.style.display='block'; cl.style.display='block'; bar.className='has-bbox';
    } else {
      lb.textContent='Click on the map to select a location';
      cb.style.display='none'; cl.style.display='none'; bar.className='';
    }
  } else {
    if(currentBBox){ lb.textContent='Area: ~'+estA(currentBBox); cb.style.display='block'; cl.style.display='block'; bar.className='has-bbox'; }
    else if(rectStart){ lb.textContent='Click opposite corner...'; cb.style.display='none'; cl.style.display='block'; bar.className=''; }
    else{ lb.textContent=storedBBox ? 'Stored area cleared. Click two corners to draw a new rectangle' : 'Click two corners on the map to draw a rectangle'; cb.style.display='none'; cl.style.display='none'; bar.className=''; }
  }
}

function estA(b){ var R=6378137,r=Math.PI/180; var dy=Math.abs(b[2]-b[0])*r*R, dx=Math.abs(b[3]-b[1])*r*R*Math.cos((b[0]+b[2])/2*r); var m=dy*dx; return m>1e6?(m/1e6).toFixed(2)+' km2':Math.round(m)+' m2'; }

function clearRect(){
  rectStart=null; currentBBox=null; setR(null);
  selectedLat=null; selectedLng=null;
  userOverrodeZoom=false;
  terrainZoom=15;
  document.getElementById('zoom-slider').value=15;
  document.getElementById('zoom-val').textContent='15 (high)';
  updateUI();
}

// ── confirm ──
function confirmSelection(){
  if (viewMode==='location') {
    if(selectedLat===null) return;
    findName(selectedLat,selectedLng,function(nm){
      window.location='shapeui:'+selectedLat.toFixed(6)+';'+selectedLng.toFixed(6)+';'+nm;
    });
  } else {
    if(!currentBBox) return;
    var s=currentBBox[0],w=currentBBox[1],n=currentBBox[2],e=currentBBox[3];
    var geo=document.getElementById('chk-georef').checked?'1':'0';
    var e3d=document.getElementById('chk-3d').checked?'1':'0';
    var topo=document.getElementById('chk-topo').checked?'1':'0';
    var cLat=(s+n)/2,cLng=(w+e)/2;
    findName(cLat,cLng,function(nm){ window.location='shapeui:'+s.toFixed(6)+';'+w.toFixed(6)+';'+n.toFixed(6)+';'+e.toFixed(6)+';'+nm+';'+geo+';'+e3d+';'+topo+';'+terrainZoom });
  }
}

function findName(lat,lng,cb){
  var u='https://api.mapbox.com/geocoding/v5/mapbox.places/'+lng+','+lat+'.json?access_token='+mapboxgl.accessToken;
  fetch(u).then(function(r){return r.json();}).then(function(d){
    if(!d.features||d.features.length===0){cb('Unknown');return;}
    var f=d.features[0]; var c=f.place_type[0]==='place'?f.text:(f.context?((f.context.find(function(x){return x.id.indexOf('place')>=0;})||{}).text||f.text):f.text);
    cb(c||'Unknown');
  }).catch(function(){cb('Unknown');});
}
</script>
</body>
</html>";
        }
    }
}
