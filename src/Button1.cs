/*
 * Runs a push from an ArcGIS Pro button. It identifies the machine by the first active network
 * adapter's address and the Windows user name, then asks the layer endpoint which layers are
 * configured. If the reply is the single "Not Authenticated" entry, it prompts for a push code and
 * asks again. It fetches an upload token and matches configured names case-insensitively against
 * feature layers in the active map. The matches reach the selection dialog through the static
 * LayersModule.LayerItems, which must be set before the dialog opens and is read back after it
 * closes. Each checked layer is serialized on a QueuedTask to a JSON feature collection with WGS84
 * WKT geometry, uploaded with PUT, and summarised in a final message.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Beehive;

internal class Button1 : Button
{
    /// <summary>
    /// Both URLs come from environment variables when set, otherwise from the built-in defaults.
    /// The layers URL receives every layer-configuration POST.
    /// </summary>
    private static readonly string GisPushLayersEndpoint = Environment.GetEnvironmentVariable("GISPUSH_LAYERS_ENDPOINT") ?? "https://gispush-queue.example/api/GisPushLayers?code=YOUR_FUNCTION_KEY";
    private static readonly string RawJsonBlobContainerUrl = Environment.GetEnvironmentVariable("GISPUSH_RAWJSON_CONTAINER_URL") ?? "https://gispush-storage.example/rawjson/";
    /// <summary>
    /// A single static client with a five-minute timeout is shared by all blob uploads across
    /// clicks, unlike the short-lived client in GetSasTokenAsync.
    /// </summary>
    private static readonly HttpClient BlobClient = new()
    {
        Timeout = TimeSpan.FromMinutes(5)
    };

    /// <summary>
    /// Main handler when the add-in button is clicked. Retrieves configured layers, allows selection, converts layers to Beehive JSON and uploads them.
    /// </summary>
    protected override async void OnClick()
    {
        // The adapter address and user name identify this machine to the service and are sent in
        // both layer requests.
        string macAddress = GetMACAddress();
        string userName = WindowsIdentity.GetCurrent().Name;
        // These placeholders are overwritten from whichever layer response is accepted, and both
        // values end up in every upload file name.
        int bhUserId = -1;
        string bhDbName = "";
        //get this machine's assigned layers to see if authentication is required
        var request = new RestRequest(Method.POST);
        request.AddHeader("content-type", "application/json");
        // The first request carries an empty push code, so the service answers with the layers
        // already assigned to this machine or with the not-authenticated marker.
        var body = new { macaddress = macAddress, username = userName, pushcode = "" };
        var serializedJson = JsonConvert.SerializeObject(body);
        request.AddParameter("application/json", serializedJson, ParameterType.RequestBody);
        RestClient restClient = new RestClient(GisPushLayersEndpoint);
        var response = await restClient.ExecuteAsync(request);
        // A null body or a reply without a Layers list ends the click here, before any token, map
        // or dialog work.
        LayerResponse layerResponse = JsonConvert.DeserializeObject<LayerResponse>(response.Content);
        if (layerResponse == null || layerResponse.Layers == null)
        {
            MessageBox.Show("Unable to retrieve GIS Push layer configuration.");
            return;
        }
        List<LayerItem> layersConfiguredForSync = new List<LayerItem>();
        // The service signals missing authentication by a list with exactly one entry named "Not
        // Authenticated". Any other reply is taken as the authorized layer list.
        if (layerResponse.Layers.Count == 1 && layerResponse.Layers.FirstOrDefault().LayerName == "Not Authenticated")
        {
            //user is not authenticated, so user must authenticate with the GIS Push code
            string pushCode = PromptForGISPushCode();
            // PromptForGISPushCode returns an empty string when the dialog is cancelled or throws,
            // so nothing further runs.
            if (string.IsNullOrEmpty(pushCode))
            {
                //no push code was provided, so stop
                return;
            }
            //check the validity of the push code
            request = new RestRequest(Method.POST);
            request.AddHeader("content-type", "application/json");
            // The same identity is sent with the entered code. The reply must be HTTP 200, must
            // carry a Layers list, and must not be the marker again.
            body = new { macaddress = macAddress, username = userName, pushcode = pushCode };
            serializedJson = JsonConvert.SerializeObject(body);
            request.AddParameter("application/json", serializedJson, ParameterType.RequestBody);
            restClient = new RestClient(GisPushLayersEndpoint);
            var authResponse = await restClient.ExecuteAsync(request);
            LayerResponse authorizedLayerResponse = JsonConvert.DeserializeObject<LayerResponse>(authResponse.Content);
            if (authResponse.StatusCode != HttpStatusCode.OK || authorizedLayerResponse == null || authorizedLayerResponse.Layers == null ||
                (authorizedLayerResponse.Layers.Count == 1 && authorizedLayerResponse.Layers.FirstOrDefault().LayerName == "Not Authenticated"))
            {
                //invalid push code
                MessageBox.Show($"Invalid Authentication Code: ''{pushCode}''.", "Authentication Code Not Recognized");
                return;
            }
            // DbName and UserId are taken from the same reply that supplied the layer list, so the
            // file names match the layers being pushed.
            bhDbName = authorizedLayerResponse.DbName;
            bhUserId = authorizedLayerResponse.UserId;
            //user is authenticated, so get layers configured for this user
            layersConfiguredForSync = authorizedLayerResponse.Layers.ToList();
        }
        else
        {
            bhDbName = layerResponse.DbName;
            bhUserId = layerResponse.UserId;
            //user is authenticated, so get layers configured for this user
            layersConfiguredForSync = layerResponse.Layers.ToList();
        }

        // The token is fetched before the map check. A null result means the request failed or
        // threw. The token is appended directly after ".json" in each blob URI.
        var sasTokenResponse = await GetSasTokenAsync();
        if (sasTokenResponse == null || string.IsNullOrEmpty(sasTokenResponse.SasToken))
        {
            MessageBox.Show("Unable to retrieve SAS token.");
            return;
        }

        Map map = MapView.Active?.Map;
        if (map == null)
        {
            MessageBox.Show("Open an active map before running GIS Push.");
            return;
        }

        // The flattened list also yields layers nested in group layers, and only BasicFeatureLayer
        // instances are kept.
        var featureLayers = map.GetLayersAsFlattenedList()
            .OfType<BasicFeatureLayer>()
            .ToList();

        // Matching ignores case, so a configured "Hydrants" matches a map layer named "hydrants".
        // Map layers that share a configured name are all kept.
        var configuredLayerNames = new HashSet<string>(
            layersConfiguredForSync.Select(x => x.LayerName),
            StringComparer.OrdinalIgnoreCase);

        var layersAvailableToSync = featureLayers
            .Where(x => configuredLayerNames.Contains(x.Name))
            .ToList();

        List<BHLayerItem> layerItemsForSync = new List<BHLayerItem>();
        foreach (var layer in layersAvailableToSync)
        {
            layerItemsForSync.Add(new BHLayerItem
            {
                Name = layer.Name,
                IsChecked = false
            });
        }
        // This must be set before ShowLayersDialog, because the dialog's view model copies
        // LayersModule.LayerItems in its constructor and toggles IsChecked on these same objects.
        LayersModule.LayerItems = layerItemsForSync;

        // The dialog is modal, so the next line runs only after it closes. Cancel leaves
        // LayersModule.LayerItems null, and OK leaves the edited list.
        ShowLayersDialog(layersAvailableToSync);

        // A null list (from Cancel), no checked items, or only unnamed items ends the click
        // without uploading.
        var layers = LayersModule.LayerItems?.Where(y => y.IsChecked)?.ToList();
        if (layers == null || layers.Count == 0 || layers.All(x => x.Name == null))
        {
            return;
        }

        var selectedLayerNames = layers
            .Where(y => !string.IsNullOrEmpty(y.Name))
            .Select(x => x.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Checked names are mapped back to map layers case-insensitively, so every map layer
        // sharing a checked name is uploaded.
        var selectedFeatureLayers = layersAvailableToSync
            .Where(x => selectedLayerNames.Contains(x.Name))
            .ToList();

        List<string> submittedLayers = new List<string>();
        List<BHErrorItem> errorLayers = new List<BHErrorItem>();
        //foreach selected layer convert to json and upload
        try
        {
            int idx = 0; //to separate fileanmes generated quickly
            foreach (var item in selectedFeatureLayers)
            {
                //to separate fileanmes generated quickly - 
                //adding this index to the milliseconds will guarantee different milliseconds for each filename
                //and then we only need the last 2 digits for the name
                idx += 1;
                // The suffix is the last two digits of 100 + idx: idx 1 gives "01", idx 42 gives
                // "42", and idx 100 gives "00". It keeps apart the names of layers uploaded within
                // the same second-resolution timestamp.
                int uniqueIdx = 100 + idx;
                string uniqueIdxString = uniqueIdx.ToString();
                uniqueIdxString = uniqueIdxString.Substring(uniqueIdxString.Length - 2);
                // The first configured entry with the same name (ignoring case) supplies the
                // entity type id. Since layers were filtered by configured names, a match exists.
                int entityTypeId = layersConfiguredForSync
                    .Where(x => string.Equals(x.LayerName, item.Name, StringComparison.OrdinalIgnoreCase))
                    .Select(y => y.EntityTypeId)
                    .FirstOrDefault();
                // The name has the form db-yyyyMMddHHmmss(UTC)-userId-layer-entityTypeId-suffix.
                // The layer name has its spaces removed and is then URI-escaped, so "Fire
                // Hydrants" becomes "FireHydrants".
                string fileName = $"{bhDbName}-{DateTime.UtcNow.ToString("yyyyMMddHHmmss")}-{bhUserId}-{Uri.EscapeDataString(item.Name.Replace(" ", ""))}-{entityTypeId}-{uniqueIdxString}";

                string json = await GetBhJsonFromLayerAsync(item);
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                // The blob URI is built by plain concatenation of container URL, file name,
                // ".json" and token.
                var blobUri = new Uri(RawJsonBlobContainerUrl + fileName + ".json" + sasTokenResponse.SasToken);

                using var content = new StreamContent(new MemoryStream(bytes));
                // The x-ms-blob-type header with value BlockBlob is what a blob-service PUT needs
                // to create a block blob in one request.
                content.Headers.TryAddWithoutValidation("x-ms-blob-type", "BlockBlob");
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");

                using var uploadResponse = await BlobClient.PutAsync(blobUri, content);
                // A failed status is recorded for that layer as a BHErrorType.Beehive error, and
                // the loop continues with the next layer.
                if (uploadResponse.IsSuccessStatusCode)
                {
                    submittedLayers.Add(item.Name);
                }
                else
                {
                    errorLayers.Add(new BHErrorItem() { LayerName = item.Name, ErrorType = BHErrorType.Beehive, ErrorMessage = $"Beehive Status Code: {uploadResponse.StatusCode}" });
                }
            }
        }
        catch (Exception ex)
        {
            // An exception stops the remaining uploads, but the summary below still reports the
            // layers handled before it.
            ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(ex.Message + Environment.NewLine + ex?.InnerException + Environment.NewLine + ex.StackTrace);
        }
        //results app was able to process
        StringBuilder bhResultMessage = new StringBuilder();
        // Without any success the header reads "GIS Push failed.", and failures are listed after
        // it.
        if (submittedLayers.Count > 0)
        {
            bhResultMessage.Append($"You successfully submitted the following layers for GIS Push:").AppendLine();
            foreach (var item in submittedLayers)
            {
                bhResultMessage.Append("· " + item).AppendLine();
            }
        }
        else
        {
            bhResultMessage.Append($"GIS Push failed.").AppendLine();
        }
        //results app was unable to process
        if (errorLayers.Count > 0)
        {
            bhResultMessage.AppendLine();
            bhResultMessage.Append($"The following layers failed to submit:").AppendLine();
            foreach (var item in errorLayers)
            {
                bhResultMessage.Append($"· {item.LayerName} ({item.ErrorMessage})").AppendLine();
            }
        }
        // The support notice is added only when at least one upload returned a non-success status.
        if (errorLayers.Any(x => x.ErrorType == BHErrorType.Beehive))
        {
            bhResultMessage.AppendLine();
            bhResultMessage.Append($"The add-in was unable to upload some layers for processing. Please contact RaldeLor Asset Management Support at support@gispush-support.example.");
        }
        ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(bhResultMessage.ToString());
    }

    /// <summary>
    /// Builds the JSON text for every row of the layer's table. Each feature has the shape
    /// {"properties": {...}, "geometry": {"wkt": ...}}. A progress dialog is shown meanwhile and
    /// disposed even when the read throws.
    /// </summary>
    private async Task<string> GetBhJsonFromLayerAsync(BasicFeatureLayer layer)
    {
        StringBuilder sb = new StringBuilder();
        ProgressDialog pd = new ProgressDialog($"Preparing layer \"{layer.Name}\"", false);
        pd.Show();
        try
        {
            await QueuedTask.Run(() =>
            {

                using (var table = layer.GetTable())
                using (var cursor = table.Search(null, true))
                {
                    sb.Append("{ \"type\": \"FeatureCollection\", \"name\": \"");
                    sb.Append(EscapeJsonString(layer.Name));
                    sb.Append("\", \"features\": [");

                    int rowIndex = 0;
                    while (cursor.MoveNext())
                    {
                        // A comma goes before every feature except the first, giving a valid array
                        // separator.
                        if (rowIndex != 0)
                        {
                            sb.Append(',');
                        }
                        rowIndex++;

                        using (var row = cursor.Current)
                        {
                            var fields = row.GetFields().ToList();
                            int counter = 0;
                            string wktGeometry = null;
                            sb.Append("{ \"properties\": {");

                            foreach (var fld in fields)
                            {
                                // The geometry field is left out of properties. Its value is held
                                // back and emitted later under "geometry".
                                if (fld.FieldType == FieldType.Geometry)
                                {
                                    if (row[counter] == null)
                                    {
                                        wktGeometry = "null";
                                    }
                                    else
                                    {
                                        // Geometry is projected to WGS84 and exported to WKT with
                                        // Z and M values stripped, then wrapped in quotes. A null
                                        // shape is written as a bare null.
                                        var projectedGeom = ArcGIS.Core.Geometry.GeometryEngine.Instance.Project((ArcGIS.Core.Geometry.Geometry)row[counter], SpatialReferences.WGS84);
                                        wktGeometry = GeometryEngine.Instance.ExportToWKT(ArcGIS.Core.Geometry.WktExportFlags.wktExportDefaults |
                                            ArcGIS.Core.Geometry.WktExportFlags.wktExportStripZs |
                                            ArcGIS.Core.Geometry.WktExportFlags.wktExportStripMs, projectedGeom);
                                        wktGeometry = $"\"{wktGeometry}\"";
                                    }
                                }
                                else
                                {
                                    //property name and colon
                                    sb.Append('"');
                                    sb.Append(EscapeJsonString(fld.Name));
                                    sb.Append("\": ");
                                    if (fld.FieldType == FieldType.SmallInteger ||
                                        fld.FieldType == FieldType.Integer ||
                                        fld.FieldType == FieldType.Double ||
                                        fld.FieldType == FieldType.Single ||
                                        fld.FieldType == FieldType.OID)
                                    {
                                        //value is number or OID so needs no escaping
                                        string val = row[counter] == null ? "null" : Convert.ToString(row[counter], CultureInfo.InvariantCulture);
                                        sb.Append(val);
                                    }
                                    else
                                    {
                                        bool isDateNumber = false;
                                        string val = "";
                                        var objVal = row[counter];
                                        if (objVal != null)
                                        {
                                            val = objVal.ToString();
                                            if (!string.IsNullOrEmpty(val))
                                            {
                                                if (fld.FieldType == FieldType.Date ||
                                                    fld.FieldType == FieldType.DateOnly)
                                                {
                                                    DateTime parsedDate;
                                                    // The date's text is parsed back and passed to
                                                    // DateTimeOffset, which applies the local offset to
                                                    // an unspecified kind. The result is written
                                                    // unquoted as milliseconds since the Unix epoch. If
                                                    // parsing fails, the value falls through to the
                                                    // quoted string branch.
                                                    if (DateTime.TryParse(val, out parsedDate))
                                                    {
                                                        //date field, so convert to Unix ticks
                                                        isDateNumber = true;
                                                        long unixTimestamp = new DateTimeOffset(parsedDate).ToUnixTimeMilliseconds();
                                                        val = unixTimestamp.ToString();
                                                        sb.Append(val);
                                                    }
                                                }
                                            }
                                            if (!string.IsNullOrEmpty(val) && !isDateNumber)
                                            {
                                                //string value, so escape quotes
                                                val = EscapeJsonString(val);
                                                // After EscapeJsonString doubles each backslash,
                                                // imagepath doubles it again. For example, a\b
                                                // becomes a\\\\b in the JSON text, which a reader
                                                // decodes as a\\b.
                                                if (string.Equals(fld.Name, "imagepath", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    //needs to be double backslash for Beehive processing
                                                    val = val.Replace("\\", "\\\\");
                                                }
                                            }
                                        }
                                        // Null and empty non-numeric values are written as "",
                                        // while dates that converted stay unquoted.
                                        if (!isDateNumber)
                                        {
                                            //wrap in quotes
                                            sb.Append('"');
                                            sb.Append(val);
                                            sb.Append('"');
                                        }
                                    }
                                    // A comma follows every property field except the last field
                                    // of the row.
                                    if (counter < fields.Count - 1)
                                    {
                                        sb.Append(',');
                                    }
                                }
                                counter++;
                            }
                            // When the geometry field comes last, the preceding property leaves a
                            // trailing comma that is trimmed here. For fields OID, Name, Shape the
                            // text "Name": "x", loses its final comma.
                            if (sb[sb.Length - 1] == ',')//remove trailing comma if it's there
                            {
                                sb.Length--;
                            }
                            sb.Append("}, \"geometry\": { \"wkt\":");
                            sb.Append(wktGeometry);
                            sb.Append("}}");
                        }
                    }

                    sb.Append("]}");
                }
            }, System.Threading.Tasks.TaskCreationOptions.None);
            return sb.ToString();
        }
        finally
        {
            pd.Dispose();
        }
    }

    /// <summary>
    /// Returns null when the GET is not successful or when anything throws, including a
    /// deserialization error. The endpoint comes from an environment variable or a built-in
    /// default.
    /// </summary>
    private async Task<GetSasTokenResponse> GetSasTokenAsync()
    {
        try
        {
            string sasTokenEndpoint = Environment.GetEnvironmentVariable("GISPUSH_SAS_TOKEN_ENDPOINT") ?? "https://gispush-api.example/api/v1/integrations/gisPush/sasToken";
            using (var httpClient = new HttpClient())
            {
                var resultSasToken = await httpClient.GetAsync(sasTokenEndpoint);
                if (resultSasToken.IsSuccessStatusCode)
                {
                    var content = await resultSasToken.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<GetSasTokenResponse>(content);
                }
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// The Authentication dialog's OK command stores the entered code in LayersModule.GISPushCode.
    /// That static is read only when the dialog reports true, so Cancel, closing the window or an
    /// exception all return an empty string.
    /// </summary>
    private string PromptForGISPushCode()
    {
        string pushCode = string.Empty;
        try
        {
            var authenticationDialog = new Authentication();
            authenticationDialog.Closed += (o, e) => { };
            var dialogResult = authenticationDialog.ShowDialog();
            if (dialogResult.GetValueOrDefault())
            {
                pushCode = LayersModule.GISPushCode;
            }
        }
        catch (Exception ex)
        {
            ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Error: " + ex.Message);
        }
        return pushCode;
    }

    /// <summary>
    /// Shows the selection dialog modally. The selection itself travels through
    /// LayersModule.LayerItems rather than a return value.
    /// </summary>
    private void ShowLayersDialog(IEnumerable<BasicFeatureLayer> layersAvailableToSync)
    {
        try
        {
            var layerSelectionDialog = new ProWindowDialog();
            layerSelectionDialog.Closed += (o, e) => { };
            layerSelectionDialog.ShowDialog();
        }
        catch (Exception ex)
        {
            ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the MAC address of the first up network interface (physical) on this machine.
    /// </summary>
    /// <returns>The MAC address.</returns>
    private string GetMACAddress()
    {
        string macAddress = string.Empty;
        try
        {
            // Returns the first interface whose status is Up, in enumeration order.
            // PhysicalAddress.ToString gives hex digits without separators. The result is null
            // when no interface is up, and empty only when enumeration throws.
            macAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault();
        }
        catch (Exception ex)
        {
            ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Error: " + ex.Message);
        }
        return macAddress;
    }

    private static string EscapeJsonString(string value)
    {
        // Null and empty strings are returned unchanged.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Backslashes are replaced first so that the backslashes added by the later replacements
        // are not doubled. For example, a"b becomes a\"b.
        return value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r")
            .Replace("\t", "\\t")
            .Replace("\b", "\\b")
            .Replace("\f", "\\f");
    }
}
