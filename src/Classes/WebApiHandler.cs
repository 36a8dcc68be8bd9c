using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;


namespace NetFIELDRemoteProxy.Classes
{
    public class WebApiHandler
    {
        /// <summary>
        /// One-shot timer (AutoReset false) that drives token refresh; each successful Auth assigns
        /// a new instance here.
        /// </summary>
        private System.Timers.Timer refreshTokenTimer; 
        /// <summary>
        /// Shared token store: Auth writes both tokens, every request reads AccessToken, the
        /// refresh grant reads RefreshToken, and GetClaimFromToken decodes AccessToken.
        /// </summary>
        private Models.AuthResponseModel authResponseModel;
        /// <summary>
        /// Host part of every request URI; set only by a login with a user, so a refresh reuses the
        /// host of the last login.
        /// </summary>
        private string apiPrefix;
        /// <summary>
        /// Field id of the custom field that holds the serialized OpenVPN client settings; used in
        /// the URL for get, update and delete and in the body for create.
        /// </summary>
        private const string customFieldOpenVpnClient = "OpenVPNClient";
        /// <summary>
        /// Field id of the custom field that holds the serialized access state, used the same way
        /// as the OpenVPN field id.
        /// </summary>
        private const string customFieldRemoteProxyAccessState = "RemoteProxyAccessState";

        public WebApiHandler()
        {
            authResponseModel = new Models.AuthResponseModel();
        }

        /// <summary>
        /// Passing a user logs in with email and password; passing null renews the session with the
        /// stored refresh token. Returns true only after a success status whose body parsed and
        /// whose tokens were stored.
        /// </summary>
        public async Task<bool> Auth(Models.NetFieldUser netFieldUser = null)
        {
            using (var restClient = new HttpClient())
            {
                Models.AuthRequestModel authRequestModel = new Models.AuthRequestModel();

                if (netFieldUser != null)
                {
                    authRequestModel.Email = netFieldUser.UserName;
                    authRequestModel.Password = netFieldUser.UserPassword;
                    // Stored before the request, so it holds the new host even when the login
                    // fails.
                    this.apiPrefix = netFieldUser.ApiPrefix;
                    authRequestModel.StayLoggedIn = false;
                }
                else
                {
                    // The refresh grant needs an earlier login, because both the refresh token and
                    // apiPrefix come from it.
                    authRequestModel.GrantType = "refreshToken";
                    authRequestModel.RefreshToken = this.authResponseModel.RefreshToken;
                }

                restClient.BaseAddress = new Uri("https://" + apiPrefix);
                var requestMessage = new HttpRequestMessage(HttpMethod.Post, "/v1/auth");
                // Members left null are omitted, so a login body carries only the user fields set
                // above and a refresh body only the grant type and token, plus any other members
                // the model sets.
                var jsonToSend = JsonConvert.SerializeObject(authRequestModel, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                requestMessage.Content = new StringContent(jsonToSend, Encoding.UTF8, "application/json");

                try
                {
                    var response = await restClient.SendAsync(requestMessage);

                    // A non-success status returns false with no message. Only transport failures,
                    // time-outs and malformed answers reach the message box.
                    if (response.IsSuccessStatusCode)
                    {
                        var responseContentRaw = await response.Content.ReadAsStringAsync();
                        // Malformed text makes JObject.Parse throw a JsonException, which the
                        // filter below turns into the message box.
                        JObject responseContent = JObject.Parse(responseContentRaw);
                        // A missing key reads as a null token and casts to a null string, so
                        // absent tokens are stored as null rather than causing an error.
                        this.authResponseModel.AccessToken = (string)responseContent["accessToken"];
                        this.authResponseModel.RefreshToken = (string)responseContent["refreshToken"];
                        
                        // Must follow the token assignment, because the timer interval is taken
                        // from the exp claim of the access token just stored.
                        StartRefreshTokenTimer();

                        return true;
                    }

                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("The authentication to netFIELD Cloud currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Reached for a non-success status and after a caught failure; other exception
                // types propagate to the caller.
                return false;
            }
        }

        /// <summary>
        /// Requests one page of organisations, sorted by sortBy in sortOrder, and adds the root
        /// organisation id taken from the token.
        /// </summary>
        public async Task<Models.UserOrganisations> GetOrganisationList(int page, int limit, string sortBy = "id", string sortOrder = "asc")
        {
            Models.UserOrganisations userOrganisations = null;

            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);

                // ParseQueryString on an empty string yields a collection whose ToString
                // URL-encodes the pairs, e.g. page 1 and limit 20 give
                // "page=1&limit=20&sortBy=id&sortOrder=asc".
                NameValueCollection querystring = HttpUtility.ParseQueryString(string.Empty);
                querystring["page"] = page.ToString();
                querystring["limit"] = limit.ToString();
                querystring["sortBy"] = sortBy;
                querystring["sortOrder"] = sortOrder;
                string queryString = querystring.ToString();

                var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/v1/organisations?" + queryString);

                // The access token from the last successful Auth is sent as the header value as it
                // is.
                requestMessage.Headers.Add("authorization", this.authResponseModel.AccessToken);

                try
                {
                    var response = await restClient.SendAsync(requestMessage);

                    if (response.IsSuccessStatusCode)
                    {
                        string responseContentRaw = await response.Content.ReadAsStringAsync();

                        // Ignoring missing members lets the model skip JSON properties it does not
                        // declare, so extra fields in the answer do not fail the call.
                        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
                        {
                                NullValueHandling = NullValueHandling.Ignore,
                                MissingMemberHandling = MissingMemberHandling.Ignore
                        };

                        userOrganisations = JsonConvert.DeserializeObject<Models.UserOrganisations>(responseContentRaw, jsonSerializerSettings);
                        // The root id comes from the token's oId claim, not from the response; an
                        // absent claim gives null, which Convert.ToInt32 turns into 0.
                        userOrganisations.RootOrgId = Convert.ToInt32(this.GetClaimFromToken("oId"));

                        return userOrganisations;
                    }
                    else
                    {
                        // Turns an error status into an exception so it goes through the same
                        // catch and message box as transport failures.
                        throw new HttpRequestException();
                    }

                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("Reading the organization list from the netFIELD Cloud currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Still null here when the request or the deserialization failed.
                    return userOrganisations;
                }
            }
        }

        /// <summary>
        /// Requests one page of devices of a single organisation, sorted by name ascending unless
        /// told otherwise.
        /// </summary>
        public async Task<Models.NetFieldDevices> GetDeviceList(int organisationId, int page, int limit, string sortBy = "name", string sortOrder = "asc")
        {
            Models.NetFieldDevices netFieldDevices = null;

            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);

                NameValueCollection querystring = HttpUtility.ParseQueryString(string.Empty);
                // The organisation id goes in the query string as a filter, next to the paging and
                // sort values.
                querystring["organisationId"] = organisationId.ToString();
                querystring["page"] = page.ToString();
                querystring["limit"] = limit.ToString();
                querystring["sortBy"] = sortBy;
                querystring["sortOrder"] = sortOrder;
                string queryString = querystring.ToString();

                var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/v1/devices?" + queryString);

                requestMessage.Headers.Add("authorization", this.authResponseModel.AccessToken);

                try
                {
                    var response = await restClient.SendAsync(requestMessage);

                    if (response.IsSuccessStatusCode)
                    {
                        string responseContentRaw = await response.Content.ReadAsStringAsync();

                        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            MissingMemberHandling = MissingMemberHandling.Ignore
                        };

                        // A null return from this call reaches the caller unchanged as the result.
                        netFieldDevices = JsonConvert.DeserializeObject<Models.NetFieldDevices>(responseContentRaw, jsonSerializerSettings);
                        
                        return netFieldDevices;
                    }
                    else
                    {
                        throw new HttpRequestException();
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("Reading the device list from the netFIELD Cloud currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return netFieldDevices;
                }
            }
        }

        /// <summary>
        /// Fetches one device by id; deviceId is appended to the path as given.
        /// </summary>
        public async Task<Models.Device> GetDeviceById(string deviceId)
        {
            Models.Device device = null;

            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);

                var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/v1/devices/" + deviceId);

                requestMessage.Headers.Add("authorization", this.authResponseModel.AccessToken);
                try
                {
                    var response = await restClient.SendAsync(requestMessage);

                    if (response.IsSuccessStatusCode)
                    {
                        string responseContentRaw = await response.Content.ReadAsStringAsync();
                        
                        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            MissingMemberHandling = MissingMemberHandling.Ignore
                        };

                        device = JsonConvert.DeserializeObject<Models.Device>(responseContentRaw, jsonSerializerSettings);

                        return device;
                    }
                    else
                    {
                        throw new HttpRequestException();
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("Reading of the device id " + deviceId + " from the netFIELD Cloud currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return device;
                }
            }
        }

        /// <summary>
        /// Sends a PUT whose body carries only RemoteSettings.Services and returns the device as
        /// the server answers it, or null after a failure.
        /// </summary>
        public async Task<Models.Device> UpdateDevice(Models.Device device)
        {
            // device.RemoteSettings is read here, outside the try, so a device without
            // RemoteSettings throws to the caller before any request is made.
            Models.DeviceUpdate deviceUpdate = new Models.DeviceUpdate
            {
                RemoteSettings = new Models.RemoteUpdateSettings
                {
                    Services = device.RemoteSettings.Services
                }
            };

            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);
                var requestMessage = new HttpRequestMessage(HttpMethod.Put, "/v1/devices/" + device.Id);
                requestMessage.Headers.Add("authorization", this.authResponseModel.AccessToken);

                // The same settings serve both directions: nulls are left out of the body, and
                // unknown fields are skipped when the answer is read back.
                JsonSerializerSettings settings  = new JsonSerializerSettings{
                    NullValueHandling = NullValueHandling.Ignore, 
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };

                try
                {
                    requestMessage.Content = new StringContent(JsonConvert.SerializeObject(deviceUpdate, settings), System.Text.Encoding.UTF8, "application/json");
                    var response = await restClient.SendAsync(requestMessage);

                    if (response.IsSuccessStatusCode)
                    {
                        // The returned object is the server's version, not the argument, so
                        // callers should use it in place of the one they passed.
                        device = JsonConvert.DeserializeObject<Models.Device>(await response.Content.ReadAsStringAsync(), settings);
                        return device;
                    }
                    else
                    {
                        throw new HttpRequestException();
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("Update of the shared service list in the netFIELD Cloud currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// Fetches the credentials for remote access to one device from its remote/credentials
        /// sub-resource.
        /// </summary>
        public async Task<Models.RemoteCredentials> GetRemoteCredentials(string deviceId)
        {
            Models.RemoteCredentials remoteCredentials = null;
 
            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);

                var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/v1/devices/" + deviceId + "/remote/credentials");

                requestMessage.Headers.Add("authorization", this.authResponseModel.AccessToken);
                try
                {
                    var response = await restClient.SendAsync(requestMessage);

                    if (response.IsSuccessStatusCode)
                    {
                        string responseContentRaw = await response.Content.ReadAsStringAsync();

                        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            MissingMemberHandling = MissingMemberHandling.Ignore
                        };

                        remoteCredentials = JsonConvert.DeserializeObject<Models.RemoteCredentials>(responseContentRaw, jsonSerializerSettings);

                        return remoteCredentials;
                    }
                    else
                    {
                        throw new HttpRequestException();
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("Reading the remote access credentials from the netFIELD Cloud currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return remoteCredentials;
                }
            }
        }

        /// <summary>
        /// Fetches the remote state of one device from its remote sub-resource.
        /// </summary>
        public async Task<Models.RemoteState> GetRemoteState(string deviceId)
        {
            Models.RemoteState remoteState = null;

            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);

                var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/v1/devices/" + deviceId + "/remote");

                requestMessage.Headers.Add("authorization", this.authResponseModel.AccessToken);
                try
                {
                    var response = await restClient.SendAsync(requestMessage);

                    if (response.IsSuccessStatusCode)
                    {
                        string responseContentRaw = await response.Content.ReadAsStringAsync();

                        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            MissingMemberHandling = MissingMemberHandling.Ignore
                        };

                        remoteState = JsonConvert.DeserializeObject<Models.RemoteState>(responseContentRaw, jsonSerializerSettings);

                        return remoteState;
                    }
                    else
                    {
                        throw new HttpRequestException();
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("Reading the remote state of device " + deviceId + " from the netFIELD Cloud currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return remoteState;
                }
            }
        }

        /// <summary>
        /// Returns the OpenVPN settings stored in the device's custom field, null when the device
        /// has no such field (404) and null after a failure.
        /// </summary>
        public async Task<Models.OpenVPNClient> GetOpenVpnConfigByDeviceId(string deviceId)
        {
            Models.OpenVPNClient openVPNClient = new Models.OpenVPNClient();
            openVPNClient.Routes = new System.Collections.Generic.List<Models.Route>();

            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);

                var request = new HttpRequestMessage(HttpMethod.Get, "/v1/devices/" + deviceId + "/custom-fields/" + WebApiHandler.customFieldOpenVpnClient);

                request.Headers.Add("authorization", this.authResponseModel.AccessToken);
                try
                {
                    var response = await restClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        string customFieldJsonRaw = await response.Content.ReadAsStringAsync();

                        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore, 
                            MissingMemberHandling = MissingMemberHandling.Ignore
                        };

                        // First decode: the custom field wrapper, whose FieldValue is itself a
                        // JSON string.
                        Models.CustomField customField = JsonConvert.DeserializeObject<Models.CustomField>(customFieldJsonRaw, jsonSerializerSettings);

                        // Second decode: the string inside FieldValue becomes the settings object.
                        openVPNClient = JsonConvert.DeserializeObject<Models.OpenVPNClient>(customField.FieldValue, jsonSerializerSettings);

                        return openVPNClient;
                    }
                    else if(response.StatusCode != HttpStatusCode.NotFound)
                    {
                        throw new HttpRequestException();
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("Reading the OpenVPN client configuration from the netFIELD Cloud is currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// Overwrites the existing OpenVPN field with device.OpenVPNClient and returns the stored
        /// field; a 404 returns null without a message, while CreateOpenVpnConfig adds a new field.
        /// </summary>
        public async Task<Models.CustomField> UpdateOpenVpnConfigByDeviceId(Models.Device device)
        {
            Models.CustomField customField = null;

            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);

                var request = new HttpRequestMessage(HttpMethod.Put, "/v1/devices/" + device.Id + "/custom-fields/" + WebApiHandler.customFieldOpenVpnClient);

                request.Headers.Add("authorization", this.authResponseModel.AccessToken);

                try
                {
                    JsonSerializerSettings settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    // The settings are serialized to a JSON string first, and that string is then
                    // serialized again as the field value, e.g. {"fieldValue":"{\"Routes\":[]}"},
                    // depending on the model's property names.
                    Models.CustomFieldUpdate customFieldUpdate = new Models.CustomFieldUpdate
                    {
                        FieldValue =  JsonConvert.SerializeObject(device.OpenVPNClient, settings)
                    };
                                                                             
                    request.Content = new StringContent(JsonConvert.SerializeObject(customFieldUpdate, settings), System.Text.Encoding.UTF8, "application/json");

                    var response = await restClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        customField = JsonConvert.DeserializeObject<Models.CustomField>(await response.Content.ReadAsStringAsync(), settings);
                        return customField;
                    }
                    else if (response.StatusCode != HttpStatusCode.NotFound)
                    {
                        throw new HttpRequestException();
                    }
                    else
                    {
                        // Still null, which is how a missing field (404) shows to the caller.
                        return customField;
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("An update of the OpenVPN client configuration in the netFIELD Cloud is currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return customField;
                }
            }
        }

        /// <summary>
        /// Creates the OpenVPN custom field by posting to the device's field collection; unlike the
        /// update, the field id travels in the body, not in the URL.
        /// </summary>
        public async Task<Models.CustomField> CreateOpenVpnConfig(Models.Device device)
        {
            Models.CustomField customField = new Models.CustomField();
            
            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);

                var request = new HttpRequestMessage(HttpMethod.Post, "/v1/devices/" + device.Id + "/custom-fields");

                request.Headers.Add("authorization", authResponseModel.AccessToken);

                try
                {
                    JsonSerializerSettings settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    customField.FieldId = WebApiHandler.customFieldOpenVpnClient;
                    // Same string-in-JSON encoding as the update, so GetOpenVpnConfigByDeviceId
                    // can decode it the same way.
                    customField.FieldValue = JsonConvert.SerializeObject(device.OpenVPNClient, settings);

                    request.Content = new StringContent(JsonConvert.SerializeObject(customField, settings), System.Text.Encoding.UTF8, "application/json");

                    var response = await restClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        // The stored field as the server returns it replaces the locally built
                        // one.
                        customField = JsonConvert.DeserializeObject<Models.CustomField>(await response.Content.ReadAsStringAsync(), settings);
                        return customField;
                    }
                    else
                    {
                        throw new HttpRequestException();
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("Creating an OpenVPN client configuration in the netFIELD Cloud is currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns true once the field is deleted, false without a message when it did not exist
        /// (404), and false with a message after any other failure.
        /// </summary>
        public async Task<bool> DeleteOpenVpnConfigByDeviceId(string deviceId)
        {
            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);
                var request = new HttpRequestMessage(HttpMethod.Delete, "/v1/devices/" + deviceId + "/custom-fields/" + WebApiHandler.customFieldOpenVpnClient);

                request.Headers.Add("authorization", this.authResponseModel.AccessToken);

                try
                {
                    var response = await restClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)

                    {
                        return response.IsSuccessStatusCode;
                    }
                    else if (response.StatusCode != HttpStatusCode.NotFound)
                    {
                        throw new HttpRequestException();
                    }
                    else
                    {
                        // Always false here, since only a 404 reaches this branch.
                        return response.IsSuccessStatusCode;
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("Deleting an OpenVPN client configuration in the netFIELD Cloud is currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the access-state custom field with the same two-stage decode as the OpenVPN field;
        /// returns null on 404 and after a failure.
        /// </summary>
        public async Task<Models.RemoteProxyAccessState> GetRemoteProxyAccessStateByDeviceId(string deviceId)
        {
            Models.RemoteProxyAccessState remoteProxyAccessState = new Models.RemoteProxyAccessState();

            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);

                var request = new HttpRequestMessage(HttpMethod.Get, "/v1/devices/" + deviceId + "/custom-fields/" + WebApiHandler.customFieldRemoteProxyAccessState);

                request.Headers.Add("authorization", this.authResponseModel.AccessToken);
                try
                {
                    var response = await restClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        string customFieldJsonRaw = await response.Content.ReadAsStringAsync();

                        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            MissingMemberHandling = MissingMemberHandling.Ignore
                        };

                        Models.CustomField customField = JsonConvert.DeserializeObject<Models.CustomField>(customFieldJsonRaw, jsonSerializerSettings);

                        // FieldValue holds the access state as a JSON string, so it is decoded a
                        // second time.
                        remoteProxyAccessState = JsonConvert.DeserializeObject<Models.RemoteProxyAccessState>(customField.FieldValue, jsonSerializerSettings);

                        return remoteProxyAccessState;
                    }
                    else if (response.StatusCode != HttpStatusCode.NotFound)
                    {
                        throw new HttpRequestException();
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("Reading the Remote Proxy access state from the netFIELD Cloud is currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// Overwrites the access-state field with the serialized state; a missing field (404)
        /// returns null without a message, while CreateRemoteProxyAccessState adds a new one.
        /// </summary>
        public async Task<Models.CustomField> UpdateRemoteProxyAccessStateByDeviceId(string deviceId, Models.RemoteProxyAccessState remoteProxyAccessState)
        {
            Models.CustomField customField = null;

            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);

                var request = new HttpRequestMessage(HttpMethod.Put, "/v1/devices/" + deviceId + "/custom-fields/" + WebApiHandler.customFieldRemoteProxyAccessState);

                request.Headers.Add("authorization", this.authResponseModel.AccessToken);

                try
                {
                    JsonSerializerSettings settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    // The state is encoded as a JSON string inside the update body, matching what
                    // the getter decodes.
                    Models.CustomFieldUpdate customFieldUpdate = new Models.CustomFieldUpdate
                    {
                        FieldValue = JsonConvert.SerializeObject(remoteProxyAccessState, settings)
                    };

                    request.Content = new StringContent(JsonConvert.SerializeObject(customFieldUpdate, settings), System.Text.Encoding.UTF8, "application/json");

                    var response = await restClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        customField = JsonConvert.DeserializeObject<Models.CustomField>(await response.Content.ReadAsStringAsync(), settings);
                        return customField;
                    }
                    else if (response.StatusCode != HttpStatusCode.NotFound)
                    {
                        throw new HttpRequestException();
                    }
                    else
                    {
                        return customField;
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("An update of the Remote Proxy access state in the netFIELD Cloud is currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return customField;
                }
            }
        }

        /// <summary>
        /// Posts a new access-state field with FieldId and the serialized state in the body and
        /// returns the field the server stored, or null after a failure.
        /// </summary>
        public async Task<Models.CustomField> CreateRemoteProxyAccessState(string deviceId, Models.RemoteProxyAccessState remoteProxyAccessState)
        {
            Models.CustomField customField = new Models.CustomField();

            using (var restClient = new HttpClient())
            {
                restClient.BaseAddress = new Uri("https://" + apiPrefix);

                var request = new HttpRequestMessage(HttpMethod.Post, "/v1/devices/" + deviceId + "/custom-fields");

                request.Headers.Add("authorization", authResponseModel.AccessToken);

                try
                {
                    JsonSerializerSettings settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    customField.FieldId = WebApiHandler.customFieldRemoteProxyAccessState;
                    customField.FieldValue = JsonConvert.SerializeObject(remoteProxyAccessState, settings);

                    request.Content = new StringContent(JsonConvert.SerializeObject(customField, settings), System.Text.Encoding.UTF8, "application/json");

                    var response = await restClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        customField = JsonConvert.DeserializeObject<Models.CustomField>(await response.Content.ReadAsStringAsync(), settings);
                        return customField;
                    }
                    else
                    {
                        throw new HttpRequestException();
                    }
                }
                catch (Exception ex) when (IsCloudRequestFailure(ex))
                {
                    MessageBox.Show("Creating an Remote Proxy access state custom field in the netFIELD Cloud is currently not possible.", "netFIELD Cloud connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// Schedules the next refresh one minute before the access token expires. Example: exp 60
        /// min after now gives (3600 - 60) * 1000 = 3540000 ms, so the refresh fires after 59
        /// minutes.
        /// </summary>
        private void StartRefreshTokenTimer()
        {
            long dateNowInSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The exp claim is a Unix time in seconds, the same unit as dateNowInSeconds.
            long expirationTimestampInSeconds = Convert.ToInt64(GetClaimFromToken("exp"));

            this.refreshTokenTimer = new System.Timers.Timer((expirationTimestampInSeconds - dateNowInSeconds - 60) * 1000);
            this.refreshTokenTimer.Elapsed += OnRefreshTokenTimer;
            this.refreshTokenTimer.AutoReset = false;
            this.refreshTokenTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on the timer's Elapsed event, which System.Timers.Timer raises on a thread-pool
        /// thread; async void, so nothing awaits it and its errors are not returned to a caller.
        /// </summary>
        private async void OnRefreshTokenTimer(Object source, ElapsedEventArgs e)
        {
            // Auth with no user takes the refresh path; on success it has already stored new
            // tokens and started a new timer from the new exp.
            if (await Auth())
            {
                this.refreshTokenTimer.Enabled = true;
            }
            else
            {
                MessageBox.Show("Something went wrong.", "Re-Authentication", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The failures every API call reports in its message box: transport errors and error
        /// statuses (HttpRequestException), time-outs (TaskCanceledException) and malformed
        /// answers (JsonException).
        /// </summary>
        private static bool IsCloudRequestFailure(Exception ex)
        {
            return ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException;
        }

        /// <summary>
        /// Decodes the stored access token with ReadJwtToken, which reads the payload without
        /// checking signature or lifetime, and returns the value of the first claim of the given
        /// type, or null if there is none.
        /// </summary>
        private string GetClaimFromToken(string claimType)
        {
            var handler = new JwtSecurityTokenHandler();
        
            var jwtSecurityToken = handler.ReadJwtToken(this.authResponseModel.AccessToken);
            var claims = jwtSecurityToken.Claims;

            foreach (var claim in claims)
            {
                if (claim.Type.Equals(claimType))
                    return claim.Value;
            } 
            
            return null;
        }
    }
}
