/*
 * Wraps the Baserow REST API for workspaces, databases, tables, fields, rows, uploaded files and
 * row comments in one service. Almost every public method builds a relative endpoint and hands it
 * to SendRequestAsync. That method reads the current user's authentication state and puts the
 * api_token claim on the shared HttpClient as a JWT header. It then sends JSON written with
 * snake_case names and deserializes the reply. List readers walk pages, 200 rows by default, until
 * the response has no next link or a page comes back short. Batch writers cut input into chunks of
 * 200 per request. File helpers upload through a separate multipart path and then write the
 * returned file references into row fields.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Baserow.Net.Abstractions;
using Baserow.Net.Models;
using Basrow.Net.Utils;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Baserow.Net.Models.References;
using Baserow.Net.Utils;

namespace Baserow.Net.Services
{
    /// <summary>
    /// Holds one HttpClient whose default Authorization header is rewritten before each request.
    /// Both request paths, SendRequestAsync and UploadFileAsync, call EnsureAuthenticatedAsync
    /// first. The header therefore holds the token of the last call made on this client, and every
    /// concurrent call on the same client shares it.
    /// </summary>
    public class BaserowService : IBaserowService
    {
        /// <summary>
        /// Sends every request. Its BaseAddress resolves the relative endpoints, and its
        /// DefaultRequestHeaders carry the token set by EnsureAuthenticatedAsync.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Supplies the principal whose api_token claim becomes the Authorization header. It is
        /// queried again before each request, not cached.
        /// </summary>
        private readonly AuthenticationStateProvider _authStateProvider;
        /// <summary>
        /// Optional; every log call goes through ?. so a null logger skips logging, and the log
        /// arguments are then not evaluated either.
        /// </summary>
        private readonly ILogger<BaserowService>? _logger;
        /// <summary>
        /// Shared by request bodies, response parsing, the filters query value and the
        /// reflection-based file attachment, so changing it changes every wire name at once.
        /// Example: a property FirstName is written as first_name. On reading, first_name or
        /// FIRST_NAME both bind back to it because matching ignores case, unless the type renames
        /// the property itself.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;

        /// <summary>
        /// Client and auth provider are stored as given; only the JSON options are created here,
        /// and the base address is filled in when missing.
        /// </summary>
        public BaserowService(HttpClient httpClient, AuthenticationStateProvider authStateProvider, ILogger<BaserowService>? logger = null)
        {
            _httpClient = httpClient;
            _authStateProvider = authStateProvider;
            _logger = logger;
            // WriteIndented makes every serialized body and the filters query value contain line
            // breaks and spaces. These count towards the logged body size and are percent-encoded
            // when placed in a URL.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                PropertyNameCaseInsensitive = true,
                WriteIndented = true
            };

            // Fallback BaseAddress
            if (_httpClient.BaseAddress == null)
            {
                // Applied only when the injected client has no address, so a configured one is
                // kept. The endpoints below are relative, and under standard URI resolution a base
                // address without a trailing slash loses its last path segment when they are
                // joined.
                _httpClient.BaseAddress = new Uri("https://api.baserow.io/");
            }

        }

        /// <summary>
        /// Precondition for every request: throws UnauthorizedAccessException before anything is
        /// sent if the principal is not authenticated or lacks a non-empty api_token claim. On
        /// success the token is written to the client's default headers. UploadFileAsync, which
        /// builds its own request, relies on this as well.
        /// </summary>
        private async Task EnsureAuthenticatedAsync()
        {
            _logger?.LogDebug("Starting authentication validation");

            // Read on every call, so a logout or token change takes effect on the next request
            // without recreating the service.
            var authState = await _authStateProvider.GetAuthenticationStateAsync();
            // The != true test also rejects a null Identity, because null?.IsAuthenticated yields
            // null rather than false.
            if (authState.User.Identity?.IsAuthenticated != true)
            {
                _logger?.LogWarning("Authentication failed: User is not authenticated");
                throw new UnauthorizedAccessException("Benutzer ist nicht authentifiziert");
            }

            // Only the first claim named api_token is used; a missing claim and an empty value
            // both lead to the exception below.
            var token = authState.User.FindFirst("api_token")?.Value;
            if (string.IsNullOrEmpty(token))
            {
                _logger?.LogWarning("Authentication failed: API token not found in claims");
                throw new UnauthorizedAccessException("API-Token nicht gefunden");
            }

            // The scheme is JWT, so the header reads 'JWT <token>'. Because it is set on
            // DefaultRequestHeaders, it replaces whatever token an earlier call on this client
            // set.
            _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("JWT", token);
            _logger?.LogDebug("Authentication successful, JWT token set");
        }

        /// <summary>
        /// The shared JSON request path. It authenticates, serializes the optional body, sends,
        /// throws on a non-success status, and deserializes the body into T. The not-found handlers
        /// in this class filter on Contains("404"), which works because the error message built
        /// below starts with the numeric status code.
        /// </summary>
        private async Task<T> SendRequestAsync<T>(HttpMethod method, string endpoint, object? body = null)
        {
            _logger?.LogDebug("Sending {Method} request to {Endpoint}", method, endpoint);
            
            // Called outside the try, so an UnauthorizedAccessException reaches the caller without
            // the unexpected-error log below.
            await EnsureAuthenticatedAsync();

            // The endpoint is relative and may carry a query string; the client resolves it
            // against BaseAddress at send time.
            var request = new HttpRequestMessage(method, endpoint);

            // Without a body the request has no Content at all, as for the GET, DELETE and move
            // PATCH calls.
            if (body != null)
            {
                // Anonymous objects, dictionaries and typed rows all go through the same
                // snake_case options. Already lowercase names such as type_config stay as they
                // are, while PascalCase property names are converted.
                var jsonBody = JsonSerializer.Serialize(body, _jsonOptions);
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                _logger?.LogDebug("Request body serialized, size: {Size} chars", jsonBody.Length);
            }

            try
            {
                // With the default completion option the response body is buffered before
                // SendAsync returns, so the ReadAsStringAsync calls below read from memory.
                var response = await _httpClient.SendAsync(request);
                
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read before throwing, so the server's explanation ends up
                    // in both the log and the exception message.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger?.LogError("API request failed: {Method} {Endpoint} - {StatusCode}: {Error}", 
                        method, endpoint, response.StatusCode, errorContent);
                    // The int cast puts the number first: a 404 yields 'API-Fehler: 404 (NotFound)
                    // - ...'. The catch filters elsewhere match on exactly this text.
                    throw new HttpRequestException($"API-Fehler: {(int)response.StatusCode} ({response.StatusCode}) - {errorContent}");
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                // A JSON null body deserializes to default, so T can come back null despite the
                // signature. An empty or malformed body throws JsonException, which the catch
                // below logs and rethrows.
                var result = JsonSerializer.Deserialize<T>(responseContent, _jsonOptions);
                
                _logger?.LogDebug("API request successful: {Method} {Endpoint} - Response size: {Size} chars", 
                    method, endpoint, responseContent.Length);
                
                return result;
            }
            catch (Exception ex) when (ex is not HttpRequestException)
            {
                // The filter lets every HttpRequestException pass without this log, both the one
                // thrown above, which is already logged, and one from SendAsync itself. Everything
                // else, such as JSON errors, is logged here, and throw; keeps the original stack
                // trace.
                _logger?.LogError(ex, "Unexpected error during API request: {Method} {Endpoint}", method, endpoint);
                throw;
            }
        }

        /// <summary>
        /// A single GET with no paging; the whole list comes back in one response.
        /// </summary>
        public async Task<List<BaserowWorkspace>> GetWorkspacesAsync()
        {
            _logger?.LogInformation("Retrieving all workspaces");
            
            var result = await SendRequestAsync<List<BaserowWorkspace>>(HttpMethod.Get, "api/workspaces/");
            
            _logger?.LogInformation("Retrieved {Count} workspaces", result.Count);
            return result;
        }

        /// <summary>
        /// There is no single-workspace request. The method fetches the full list and takes the
        /// first entry with a matching Id, returning null when none matches. Example: ids 3 and 7
        /// with workspaceId 5 give null and a warning.
        /// </summary>
        public async Task<BaserowWorkspace?> GetWorkspaceAsync(int workspaceId)
        {
            _logger?.LogDebug("Retrieving workspace with ID: {WorkspaceId}", workspaceId);
            
            try
            {
                // Alle Workspaces abrufen und nach ID filtern
                var allWorkspaces = await GetWorkspacesAsync();
                var result = allWorkspaces.FirstOrDefault(x => x.Id == workspaceId);
                
                if (result != null)
                {
                    _logger?.LogDebug("Found workspace: {WorkspaceName} (ID: {WorkspaceId})", 
                        result.Name, workspaceId);
                }
                else
                {
                    _logger?.LogWarning("Workspace with ID {WorkspaceId} not found", workspaceId);
                }
                
                return result;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("404"))
            {
                // Reached only when the list request itself fails with a message containing 404;
                // any other API failure propagates.
                _logger?.LogWarning("Workspace with ID {WorkspaceId} not found (404)", workspaceId);
                return null;
            }
        }

        /// <summary>
        /// The leading slash makes this path resolve from the host root of BaseAddress, discarding
        /// any path segment the address carries. The other endpoints here are written without that
        /// slash.
        /// </summary>
        public async Task<List<BaserowDatabase>> GetDatabasesAsync(int workspaceId)
        {
            _logger?.LogInformation("Retrieving databases for workspace: {WorkspaceId}", workspaceId);
            
            var result = await SendRequestAsync<List<BaserowDatabase>>(HttpMethod.Get, $"/api/applications/workspace/{workspaceId}/");
            
            _logger?.LogInformation("Retrieved {Count} databases for workspace {WorkspaceId}", result.Count, workspaceId);
            return result;
        }

        /// <summary>
        /// Reads one application; a failure whose message contains 404 becomes null, and other
        /// failures throw.
        /// </summary>
        public async Task<BaserowDatabase?> GetDatabaseAsync(int databaseId)
        {
            _logger?.LogDebug("Retrieving database with ID: {DatabaseId}", databaseId);
            
            try
            {
                var result = await SendRequestAsync<BaserowDatabase>(HttpMethod.Get, $"api/applications/{databaseId}/");
                
                _logger?.LogDebug("Found database: {DatabaseName} (ID: {DatabaseId})", 
                    result.Name, databaseId);
                
                return result;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("404"))
            {
                _logger?.LogWarning("Database with ID {DatabaseId} not found (404)", databaseId);
                return null;
            }
        }

        /// <summary>
        /// A single request returning every table of the database, with no paging.
        /// </summary>
        public async Task<List<BaserowTable>> GetTablesAsync(int databaseId)
        {
            _logger?.LogInformation("Retrieving tables for database: {DatabaseId}", databaseId);
            
            var result = await SendRequestAsync<List<BaserowTable>>(HttpMethod.Get, $"api/database/tables/database/{databaseId}/");
            
            _logger?.LogInformation("Retrieved {Count} tables for database {DatabaseId}", result.Count, databaseId);
            return result;
        }

        /// <summary>
        /// Same not-found pattern as GetDatabaseAsync: a 404 from SendRequestAsync becomes null,
        /// and other errors propagate.
        /// </summary>
        public async Task<BaserowTable?> GetTableAsync(int tableId)
        {
            _logger?.LogDebug("Retrieving table with ID: {TableId}", tableId);
            
            try
            {
                var result = await SendRequestAsync<BaserowTable>(HttpMethod.Get, $"api/database/tables/{tableId}/");
                
                _logger?.LogDebug("Found table: {TableName} (ID: {TableId})", 
                    result.Name, tableId);
                
                return result;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("404"))
            {
                _logger?.LogWarning("Table with ID {TableId} not found (404)", tableId);
                return null;
            }
        }

        /// <summary>
        /// Returns all fields of a table in one request. GetFieldIdByNameAsync,
        /// GetSelectOptionsOfFieldName, ExportTableToCsvAsync and GetTableSchemaAsync all build on
        /// it.
        /// </summary>
        public async Task<List<BaserowField>> GetFieldsAsync(int tableId)
        {
            _logger?.LogDebug("Retrieving fields for table: {TableId}", tableId);
            
            var result = await SendRequestAsync<List<BaserowField>>(HttpMethod.Get, $"api/database/fields/table/{tableId}/");

            _logger?.LogDebug("Retrieved {Count} fields for table {TableId}", result.Count, tableId);
            return result;
        }
        /// <summary>
        /// Reads one field by id and returns null on 404; the type shown in the log comes from the
        /// response.
        /// </summary>
        public async Task<BaserowField?> GetFieldAsync(int fieldId)
        {
            _logger?.LogDebug("Retrieving field with ID: {FieldId}", fieldId);

            try
            {
                var result = await SendRequestAsync<BaserowField>(HttpMethod.Get, $"api/database/fields/{fieldId}/");

                _logger?.LogDebug("Found field: {FieldName} (ID: {FieldId}, Type: {FieldType})",
                    result.Name, fieldId, result.Type);

                return result;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("404"))
            {
                _logger?.LogWarning("Field with ID {FieldId} not found (404)", fieldId);
                return null;
            }
        }

     
        /// <summary>
        /// Lädt die Feld-ID für einen gegebenen Feldnamen in einer Tabelle
        /// </summary>
        /// <param name="tableId">Die Tabellen-ID</param>
        /// <param name="fieldName">Der Feldname</param>
        /// <returns>Die Feld-ID des gefundenen Feldes</returns>
        public async Task<string> GetFieldIdByNameAsync(int tableId, string fieldName)
        {
            // Blank names return string.Empty without any request. That is the same value used for
            // 'not found', so callers cannot tell the two cases apart by the result.
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                _logger?.LogWarning("Field name is null or empty for table {TableId}", tableId);
                return String.Empty; 
            }

            _logger?.LogDebug("Looking up field ID for field name '{FieldName}' in table {TableId}", fieldName, tableId);

            try
            {
                var fields = await this.GetFieldsAsync(tableId);
                // Matching ignores case and takes the first hit. With fields 'Name' and 'name',
                // whichever comes first in the server's order wins.
                var field = fields.FirstOrDefault(f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase));

                if (field != null)
                {
                    _logger?.LogDebug("Found field '{FieldName}' with ID {FieldId} in table {TableId}", fieldName, field.Id, tableId);
                    // Returns the key form used by rows read without user_field_names, not the
                    // bare number. Example: field id 13882 gives 'field_13882'.
                    return $"field_{field.Id}";
                }
                else
                {
                    _logger?.LogWarning("Field '{FieldName}' not found in table {TableId}", fieldName, tableId);
                    return String.Empty; // Return empty string if not found
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error retrieving field ID for field name '{FieldName}' in table {TableId}", fieldName, tableId);
                // Failures from GetFieldsAsync, including authentication errors, are logged here
                // and rethrown unchanged.
                throw;
            }
        }
        /// <summary>
        /// Without page it walks every page from 1 and concatenates them; with page it returns only
        /// that one page. Example with 450 rows and no arguments: page 1 gives 200, page 2 gives
        /// 200, page 3 gives 50. The last is shorter than 200, so the loop stops with 450 rows. No
        /// user_field_names is sent, so cell keys are field_{id}.
        /// </summary>
        public async Task<List<BaserowRow>> GetRowsAsync(int tableId, int? page = null, int? size = null)
        {
            _logger?.LogInformation("Loading all rows for table {TableId}", tableId);

            var allResults = new List<BaserowRow>();
            // page serves both as the start page and as the single-page switch checked at the end
            // of each pass.
            int currentPage = page ?? 1;
            int pageSize = size ?? 200; // Reasonable page size for performance
            bool hasMorePages = true;

            try
            {
                while (hasMorePages)
                {
                    _logger?.LogDebug("Loading page {Page} for table {TableId}", currentPage, tableId);

                    var queryParams = new List<string>
            {
                $"page={currentPage}",
                $"size={pageSize}"

            };

                    var queryString = "?" + string.Join("&", queryParams);
                    var endpoint = $"api/database/rows/table/{tableId}/{queryString}";

                    // Each page is a separate authenticated request. An exception on a later page
                    // discards the rows already collected.
                    var response = await this.SendRequestAsync<BaserowResponse<BaserowRow>>(HttpMethod.Get, endpoint);

                    // Add results from current page
                    allResults.AddRange(response.Results);

                    _logger?.LogDebug("Loaded {Count} rows from page {Page}, total so far: {Total}",
                        response.Results.Count, currentPage, allResults.Count);

                    // Check if there are more pages
                    hasMorePages = !string.IsNullOrEmpty(response.Next);
                    // The counter advances even on the last pass; its value is not used after the
                    // loop.
                    currentPage++;

                    // Safety check: if we got fewer results than requested, we're probably on the last page
                    if (response.Results.Count < pageSize)
                    {
                        // A short page ends the loop even if the response still carries a next
                        // link.
                        hasMorePages = false;
                    }

                    // If a specific page was requested, don't load additional pages
                    if (page.HasValue)
                    {
                        // Forces exactly one pass when the caller named a page, even when more
                        // pages exist.
                        hasMorePages = false;
                    }
                }

                _logger?.LogInformation("Successfully loaded all {Total} rows for table {TableId}", allResults.Count, tableId);
                return allResults;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to load rows for table {TableId}", tableId);
                throw;
            }
        }

        /// <summary>
        /// Reads a row without user_field_names, so its keys are field_{id}. UploadFileToRowAsync
        /// depends on that key form when it looks up fieldId.
        /// </summary>
        public async Task<BaserowRow?> GetRowAsync(int tableId, int rowId)
        {
            _logger?.LogDebug("Retrieving row {RowId} from table {TableId}", rowId, tableId);

            try
            {
                var result = await SendRequestAsync<BaserowRow>(HttpMethod.Get, $"api/database/rows/table/{tableId}/{rowId}/");

                _logger?.LogDebug("Successfully retrieved row {RowId} from table {TableId}", rowId, tableId);
                return result;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("404"))
            {
                _logger?.LogWarning("Row {RowId} not found in table {TableId}", rowId, tableId);
                return null;
            }
        }
        /// <summary>
        /// Gibt ein BaserowResponse-Objekt mit typisierten Zeilen-Objekten aus einer Tabelle zurück
        /// </summary>
        /// <typeparam name="T">Der Typ der zurückgegebenen Zeilen</typeparam>
        /// <param name="tableId">ID der Tabelle</param>
        /// <param name="options">Abfrageoptionen</param>
        /// <returns>BaserowResponse mit Ergebnissen des angegebenen Typs</returns>
        public async Task<BaserowResponse<T>> GetRowsTypedAsync<T>(int tableId, BaserowQueryOptions? options = null)
            where T : class
        {
            _logger?.LogInformation("Lade typisierte Zeilen für Tabelle {TableId} mit Typ {TypeName}", tableId, typeof(T).Name);

            options ??= new BaserowQueryOptions();
            // Writes into the caller's options object: after this call its UserFieldNames stays
            // true, and reusing the same instance elsewhere sends user_field_names=true as well.
            options.UserFieldNames = true; // Immer Benutzer-Feldnamen verwenden

            var queryParams = BuildQueryParams(options);
            var queryString = queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "";

            var endpoint = $"api/database/rows/table/{tableId}/{queryString}";

            try
            {
                // Returns one page together with the server's paging data, so callers can page
                // themselves; GetRowsTypedListAsync does exactly that.
                var response = await SendRequestAsync<BaserowResponse<T>>(HttpMethod.Get, endpoint);
                _logger?.LogInformation("Erfolgreich {Count} Zeilen für Tabelle {TableId} geladen", response.Count, tableId);
                return response;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fehler beim Laden der Zeilen für Tabelle {TableId}", tableId);
                throw;
            }
        }

        /// <summary>
        /// Ruft einen einzelnen Zeileneintrag als typisiertes Objekt aus Baserow ab
        /// </summary>
        /// <typeparam name="T">Der Typ der zurückgegebenen Zeile</typeparam>
        /// <param name="tableId">Die Tabellen-ID</param>
        /// <param name="rowId">Die Zeilen-ID</param>
        /// <returns>Der typisierte Zeileneintrag oder null wenn nicht gefunden</returns>
        public async Task<T?> GetRowTypedAsync<T>(int tableId, int rowId) where T : class
        {
            _logger?.LogDebug("Retrieving typed row {RowId} from table {TableId} as {TypeName}",
                rowId, tableId, typeof(T).Name);

            // Verwende user_field_names=true für bessere Typ-Kompatibilität
            var endpoint = $"api/database/rows/table/{tableId}/{rowId}/?user_field_names=true";

            try
            {
                // T is filled from the row JSON, whose keys are column names. Properties bind
                // through the snake_case, case-insensitive options.
                var result = await SendRequestAsync<T>(HttpMethod.Get, endpoint);

                _logger?.LogDebug("Successfully retrieved typed row {RowId} from table {TableId}", rowId, tableId);
                return result;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("404"))
            {
                _logger?.LogWarning("Typed row {RowId} not found in table {TableId} for type {TypeName}",
                    rowId, tableId, typeof(T).Name);
                // A 404 yields null, so to callers a missing row looks the same as a body that
                // deserialized to null.
                return null;
            }
        }

        /// <summary>
        /// Gibt eine Liste typisierter Zeilen aus einer Tabelle zurück
        /// </summary>
        /// <typeparam name="T">Der Typ der zurückgegebenen Zeilen</typeparam>
        /// <param name="tableId">ID der Tabelle</param>
        /// <param name="options">Abfrageoptionen</param>
        /// <returns>Liste der Zeilen des angegebenen Typs</returns>
        public async Task<List<T>> GetRowsTypedListAsync<T>(int tableId, BaserowQueryOptions? options = null)
            where T : class
        {
            _logger?.LogInformation("Loading all typed rows for table {TableId} with type {TypeName}", tableId, typeof(T).Name);

            var allResults = new List<T>();

            // Set default options
            options ??= new BaserowQueryOptions();
            // Defaults are written into the caller's options object, and Page is overwritten on
            // every pass. Afterwards options.Page holds the last page requested. Example: 450 rows
            // with defaults request pages 1, 2 and 3, and options.Page ends at 3.
            options.Page ??= 1;
            options.Size ??= 200; // Reasonable page size

            // Unlike GetRowsAsync, a caller-supplied Page is only the starting point and the loop
            // continues past it. Example: Page 2 on 450 rows returns rows 201 to 450.
            int currentPage = options.Page.Value;
            bool hasMorePages = true;

            while (hasMorePages)
            {
                _logger?.LogDebug("Loading page {Page} for table {TableId}", currentPage, tableId);

                options.Page = currentPage;
                // Each page goes through GetRowsTypedAsync, which forces user_field_names and
                // applies any filters, search and ordering from options. There is no catch here,
                // so errors propagate after that method has logged them.
                var response = await GetRowsTypedAsync<T>(tableId, options);

                // Add results from current page
                allResults.AddRange(response.Results);

                _logger?.LogDebug("Loaded {Count} rows from page {Page}, total so far: {Total}",
                    response.Results.Count, currentPage, allResults.Count);

                // Check if there are more pages
                hasMorePages = !string.IsNullOrEmpty(response.Next);
                currentPage++;

                // Safety check: if we got fewer results than requested, we're probably on the last page
                if (response.Results.Count < options.Size.Value)
                {
                    // The size check uses options.Size, so with a caller size of 50 any page under
                    // 50 rows ends the loop.
                    hasMorePages = false;
                }
            }

            _logger?.LogInformation("Successfully loaded all {Total} rows for table {TableId}", allResults.Count, tableId);
            return allResults;
        }
        /// <summary>
        /// Ruft Zeileneinträge ab, die mit einer bestimmten Zeile in einer anderen Tabelle verknüpft sind
        /// </summary>
        /// <typeparam name="T">Der Typ der zurückgegebenen Zeilen</typeparam>
        /// <param name="tableId">Die Tabellen-ID der zu durchsuchenden Tabelle</param>
        /// <param name="linkRowId">Der Feldname in der Zieltabelle</param>
        /// <param name="linkId">Die ID der verknüpften Zeile in der Quelltabelle</param>
        /// <returns>Liste der Zeileneinträge, die mit der angegebenen Zeile verknüpft sind</returns>
        public async Task<List<T>> GetLinkedRowsTypedAsync<T>(int tableId, string linkRowId, int linkId)
            where T : class
        {
            _logger?.LogInformation("Loading all linked rows for table {TableId}, linkRowId: {LinkRowId}, linkId: {LinkId}",
                tableId, linkRowId, linkId);

            var allResults = new List<T>();
            // Paging state for this method only: it always starts at page 1 with a fixed size of
            // 200, and there is no caller input for either.
            int currentPage = 1;
            int pageSize = 200; // Reasonable page size for performance
            bool hasMorePages = true;

            try
            {
                while (hasMorePages)
                {
                    _logger?.LogDebug("Loading page {Page} of linked rows for table {TableId}", currentPage, tableId);

                    // Build the specific endpoint for linked rows
                    var endpoint = $"api/database/rows/table/{tableId}/?filter__{linkRowId}__link_row_has={linkId}&user_field_names=true&page={currentPage}&size={pageSize}";

                    // linkRowId goes into the parameter name unescaped, so it must not contain '&'
                    // or '='. Example: linkRowId 'field_12' and linkId 5 give
                    // filter__field_12__link_row_has=5.
                    var response = await SendRequestAsync<BaserowResponse<T>>(HttpMethod.Get, endpoint);

                    // Add results from current page
                    allResults.AddRange(response.Results);

                    _logger?.LogDebug("Loaded {Count} linked rows from page {Page}, total so far: {Total}",
                        response.Results.Count, currentPage, allResults.Count);

                    // Check if there are more pages
                    hasMorePages = !string.IsNullOrEmpty(response.Next);
                    currentPage++;

                    // Safety check: if we got fewer results than requested, we're probably on the last page
                    if (response.Results.Count < pageSize)
                    {
                        hasMorePages = false;
                    }
                }

                _logger?.LogInformation("Successfully loaded all {Total} linked rows for table {TableId}", allResults.Count, tableId);
                return allResults;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("404"))
            {
                // Only a 404 becomes an empty list. Any other failure propagates, and rows
                // gathered from earlier pages are lost in both cases.
                _logger?.LogWarning("Linked rows not found for table {TableId}, linkRowId: {LinkRowId}, linkId: {LinkId}",
                    tableId, linkRowId, linkId);
                return new List<T>();
            }
        }

        /// <summary>
        /// Durchsucht alle Zeilen einer Tabelle nach einem Suchbegriff und gibt typisierte Objekte zurück
        /// </summary>
        /// <typeparam name="T">Der Typ der zurückgegebenen Zeilen</typeparam>
        /// <param name="tableId">Die Tabellen-ID</param>
        /// <param name="searchTerm">Der Suchbegriff</param>
        /// <param name="fieldName">Optionaler Feldname, in dem gesucht werden soll (null für alle Felder)</param>
        /// <returns>Liste der gefundenen typisierten Zeilen</returns>
        public async Task<List<T>> SearchRowsTypedAsync<T>(int tableId, string searchTerm, string? fieldName = null)
            where T : class
        {
            // Collects every page of matches in the same loop as GetRowsAsync, typed as T through
            // user_field_names=true.
            _logger?.LogInformation("Searching all rows in table {TableId} for term: '{SearchTerm}' in field: {FieldName}",
                tableId, searchTerm, fieldName ?? "all fields");

            var allResults = new List<T>();
            int currentPage = 1;
            int pageSize = 200; // Reasonable page size for performance
            bool hasMorePages = true;

            try
            {
                while (hasMorePages)
                {
                    _logger?.LogDebug("Loading page {Page} of search results for table {TableId}", currentPage, tableId);

                    // The term is percent-encoded, so 'a&b c' becomes a%26b%20c and cannot break
                    // the query string.
                    var queryParams = new List<string>
            {
                $"search={Uri.EscapeDataString(searchTerm)}",
                $"user_field_names=true",
                $"page={currentPage}",
                $"size={pageSize}"
            };

                    // search_field is sent only for a non-empty fieldName; otherwise the request
                    // carries no field restriction.
                    if (!string.IsNullOrEmpty(fieldName))
                    {
                        queryParams.Add($"search_field={Uri.EscapeDataString(fieldName)}");
                    }

                    var queryString = "?" + string.Join("&", queryParams);
                    var endpoint = $"api/database/rows/table/{tableId}/{queryString}";

                    // Stops on an empty next link or a page shorter than 200, as in the other
                    // paging loops.
                    var response = await this.SendRequestAsync<BaserowResponse<T>>(HttpMethod.Get, endpoint);

                    // Add results from current page
                    allResults.AddRange(response.Results);

                    _logger?.LogDebug("Loaded {Count} search results from page {Page}, total so far: {Total}",
                        response.Results.Count, currentPage, allResults.Count);

                    // Check if there are more pages
                    hasMorePages = !string.IsNullOrEmpty(response.Next);
                    currentPage++;

                    // Safety check: if we got fewer results than requested, we're probably on the last page
                    if (response.Results.Count < pageSize)
                    {
                        hasMorePages = false;
                    }
                }

                _logger?.LogInformation("Found {Count} matching rows in total for table {TableId} for search term: '{SearchTerm}'",
                    allResults.Count, tableId, searchTerm);

                return allResults;
            }
            catch (Exception ex)
            {
                // Search failures are logged with the term and rethrown; partial results from
                // earlier pages are not returned.
                _logger?.LogError(ex, "Error searching rows in table {TableId} for term: '{SearchTerm}'", tableId, searchTerm);
                throw;
            }
        }
        /// <summary>
        /// Erstellt eine neue Zeile in der angegebenen Tabelle mit typisierten Daten
        /// </summary>
        /// <typeparam name="T">Der Typ der zu erstellenden Zeile</typeparam>
        /// <param name="tableId">Die Tabellen-ID in der die Zeile erstellt werden soll</param>
        /// <param name="data">Die Daten der zu erstellenden Zeile als typisiertes Objekt</param>
        /// <returns>Die erstellte Zeile als typisiertes Objekt</returns>
        public async Task<T?> CreateRowTypedAsync<T>(int tableId, T data) where T : class
        {
            _logger?.LogInformation("Erstelle neue Zeile in Tabelle {TableId} mit Typ {TypeName}", tableId, typeof(T).Name);

            // Verwende user_field_names=true für bessere Typ-Kompatibilität
            var endpoint = $"api/database/rows/table/{tableId}/?user_field_names=true";

            try
            {
                // data is serialized with the snake_case options, and its names are sent as column
                // names because of user_field_names=true. The created row comes back as T,
                // including server-assigned values such as its id if T has a matching property.
                var result = await this.SendRequestAsync<T>(HttpMethod.Post, endpoint, data);

                _logger?.LogInformation("Neue Zeile erfolgreich in Tabelle {TableId} erstellt", tableId);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fehler beim Erstellen einer neuen Zeile in Tabelle {TableId}", tableId);
                throw;
            }
        }

        /// <summary>
        /// Aktualisiert eine bestehende Zeile in der angegebenen Tabelle mit typisierten Daten
        /// </summary>
        /// <typeparam name="T">Der Typ der zu aktualisierenden Zeile</typeparam>
        /// <param name="tableId">Die Tabellen-ID</param>
        /// <param name="rowId">Die Zeilen-ID der zu aktualisierenden Zeile</param>
        /// <param name="data">Die neuen Daten der Zeile als typisiertes Objekt</param>
        /// <returns>Die aktualisierte Zeile als typisiertes Objekt</returns>
        public async Task<T?> UpdateRowTypedAsync<T>(int tableId, int rowId, T data) where T : class
        {
            _logger?.LogInformation("Aktualisiere Zeile {RowId} in Tabelle {TableId} mit Typ {TypeName}",
                rowId, tableId, typeof(T).Name);

            // Verwende user_field_names=true für bessere Typ-Kompatibilität
            var endpoint = $"api/database/rows/table/{tableId}/{rowId}/?user_field_names=true";

            try
            {
                // The PATCH sends every serialized property of data. Null properties go out as
                // JSON null too, since the options do not skip nulls, so they overwrite the stored
                // values.
                var result = await this.SendRequestAsync<T>(HttpMethod.Patch, endpoint, data);

                _logger?.LogInformation("Zeile {RowId} in Tabelle {TableId} erfolgreich aktualisiert", rowId, tableId);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fehler beim Aktualisieren der Zeile {RowId} in Tabelle {TableId}", rowId, tableId);
                throw;
            }
        }
        /// <summary>
        /// Verschiebt einen typisierten Zeileneintrag innerhalb der Tabelle basierend auf der angegebenen Position
        /// </summary>
        /// <typeparam name="T">Der Typ der zu verschiebenden Zeile</typeparam>
        /// <param name="tableId">Die Tabellen-ID</param>
        /// <param name="rowId">Die Zeilen-ID der zu verschiebenden Zeile</param>
        /// <param name="beforeId">Optionale ID der Zeile, vor der die verschobene Zeile eingefügt werden soll (null = an das Ende verschieben)</param>
        /// <returns>Der aktualisierte Zeileneintrag als typisiertes Objekt</returns>
        public async Task<T?> MoveRowTypedAsync<T>(int tableId, int rowId, int? beforeId = null) where T : class
        {
            _logger?.LogInformation("Moving typed row {RowId} in table {TableId} {Position} with type {TypeName}",
                rowId, tableId, beforeId.HasValue ? $"before row {beforeId.Value}" : "to end", typeof(T).Name);

            try
            {
                // before_id is added only when given; without it the request carries no position,
                // which the log records as 'to end'. Either way the PATCH has no body.
                var endpoint = beforeId.HasValue
                    ? $"api/database/rows/table/{tableId}/{rowId}/move/?before_id={beforeId.Value}&user_field_names=true"
                    : $"api/database/rows/table/{tableId}/{rowId}/move/?user_field_names=true";

                var result = await this.SendRequestAsync<T>(HttpMethod.Patch, endpoint);

                _logger?.LogInformation("Successfully moved typed row {RowId} in table {TableId}", rowId, tableId);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to move typed row {RowId} in table {TableId}", rowId, tableId);
                throw;
            }
        }

        /// <summary>
        /// Erstellt mehrere Zeilen gleichzeitig in Batches (max 200 pro Batch) mit typisierten Daten
        /// </summary>
        /// <typeparam name="T">Der Typ der zu erstellenden Zeilen</typeparam>
        /// <param name="tableId">Die Tabellen-ID</param>
        /// <param name="rows">Die zu erstellenden Zeilen als typisierte Objekte</param>
        /// <returns>Die erstellten Zeilen als typisierte Objekte</returns>
        public async Task<List<T>> CreateRowsBatchTypedAsync<T>(int tableId, List<T> rows) where T : class
        {
            _logger?.LogInformation("Creating {Count} rows in batch for table {TableId} with type {TypeName}",
                rows.Count, tableId, typeof(T).Name);

            // An empty list returns an empty result without any request.
            if (rows.Count == 0)
            {
                _logger?.LogWarning("No rows provided for batch creation in table {TableId}", tableId);
                return new List<T>();
            }

            var allResults = new List<T>();

            try
            {
                // Chunks of at most 200 are sent one after another. With 450 rows, i = 0, 200 and
                // 400 give chunks of 200, 200 and 50, logged as 1/3, 2/3 and 3/3 because
                // ceil(450/200.0) = 3. If chunk 2 fails, chunk 1's rows already exist on the
                // server, but the exception discards their returned copies.
                for (int i = 0; i < rows.Count; i += 200)
                {
                    var chunk = rows.Skip(i).Take(200).ToList();
                    _logger?.LogDebug("Processing chunk {ChunkIndex}/{TotalChunks} with {ChunkSize} rows",
                        (i / 200) + 1, (int)Math.Ceiling(rows.Count / 200.0), chunk.Count);

                    // Wrapped as {"items": [...]}; the snake_case policy leaves the lowercase name
                    // items unchanged.
                    var batchData = new { items = chunk };
                    var response = await this.SendRequestAsync<BaserowResponse<T>>(HttpMethod.Post,
                        $"api/database/rows/table/{tableId}/batch/?user_field_names=true", batchData);

                    // Results are appended chunk by chunk in the order the server returns them.
                    allResults.AddRange(response.Results);

                    _logger?.LogDebug("Successfully created {Count} rows in chunk {ChunkIndex}",
                        response.Results.Count, (i / 200) + 1);
                }

                _logger?.LogInformation("Successfully created {Count} rows in total for table {TableId}",
                    allResults.Count, tableId);

                return allResults;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to create {Count} rows in batch for table {TableId}",
                    rows.Count, tableId);
                throw;
            }
        }

        /// <summary>
        /// Updates multiple rows simultaneously in batches (max 200 per batch) with typed data
        /// </summary>
        /// <typeparam name="T">The type of rows to update</typeparam>
        /// <param name="tableId">The table ID</param>
        /// <param name="rows">The rows to update as typed objects</param>
        /// <returns>The updated rows as typed objects</returns>
        public async Task<List<T>> UpdateRowsBatchTypedAsync<T>(int tableId, List<T> rows) where T : class
        {
            _logger?.LogInformation("Updating {Count} rows in batch for table {TableId} with type {TypeName}",
                rows.Count, tableId, typeof(T).Name);

            if (rows.Count == 0)
            {
                _logger?.LogWarning("No rows provided for batch update in table {TableId}", tableId);
                return new List<T>();
            }

            var allResults = new List<T>();

            try
            {
                // Uses the same chunking as the typed batch create, 200 rows per PATCH in
                // sequence. Rows from chunks that succeeded before a failure stay updated on the
                // server.
                for (int i = 0; i < rows.Count; i += 200)
                {
                    var chunk = rows.Skip(i).Take(200).ToList();
                    _logger?.LogDebug("Processing chunk {ChunkIndex}/{TotalChunks} with {ChunkSize} rows",
                        (i / 200) + 1, (int)Math.Ceiling(rows.Count / 200.0), chunk.Count);

                    var batchData = new { items = chunk };
                    var response = await this.SendRequestAsync<BaserowResponse<T>>(HttpMethod.Patch,
                        $"api/database/rows/table/{tableId}/batch/?user_field_names=true", batchData);

                    allResults.AddRange(response.Results);

                    _logger?.LogDebug("Successfully updated {Count} rows in chunk {ChunkIndex}",
                        response.Results.Count, (i / 200) + 1);
                }

                _logger?.LogInformation("Successfully updated {Count} rows in total for table {TableId}",
                    allResults.Count, tableId);

                return allResults;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to update {Count} rows in batch for table {TableId}",
                    rows.Count, tableId);
                throw;
            }
        }

        /// <summary>
        /// Turns options into 'key=value' strings and adds only values that are set. Free text is
        /// percent-encoded; numbers and booleans are not. Example: Page 2, Size 50 and
        /// UserFieldNames true give page=2, size=50 and user_field_names=true, in that order.
        /// </summary>
        private List<string> BuildQueryParams(BaserowQueryOptions options)
        {
            var queryParams = new List<string>();

            if (options.Page.HasValue)
                queryParams.Add($"page={options.Page}");

            if (options.Size.HasValue)
                queryParams.Add($"size={options.Size}");

            if (!string.IsNullOrEmpty(options.Search))
                queryParams.Add($"search={Uri.EscapeDataString(options.Search)}");

            if (!string.IsNullOrEmpty(options.OrderBy))
                queryParams.Add($"order_by={Uri.EscapeDataString(options.OrderBy)}");

            // bool.ToString gives 'True' or 'False', which is lowered to the true/false form used
            // in the query.
            if (options.UserFieldNames.HasValue)
                queryParams.Add($"user_field_names={options.UserFieldNames.Value.ToString().ToLower()}");

            if (!string.IsNullOrEmpty(options.Include))
                queryParams.Add($"include={Uri.EscapeDataString(options.Include)}");

            if (!string.IsNullOrEmpty(options.Exclude))
                queryParams.Add($"exclude={Uri.EscapeDataString(options.Exclude)}");

            if (options.ViewId.HasValue)
                queryParams.Add($"view_id={options.ViewId.Value}");

            // Filter-Parameter hinzufügen
            if (options.Filters != null && options.Filters.Any())
            {
                // Builds {filter_type, filters:[{field, type, value}]}, with filter_type
                // defaulting to AND. The names already use underscores, so the snake_case policy
                // keeps them. The JSON is indented by _jsonOptions.
                var filterObj = new
                {
                    filter_type = options.FilterType ?? "AND",
                    filters = options.Filters.Select(f => new
                    {
                        field = f.Field,
                        type = f.Type,
                        value = f.Value
                    }).ToArray()
                };
                var filterJson = JsonSerializer.Serialize(filterObj, _jsonOptions);
                // EscapeDataString encodes the braces, quotes and the indentation line breaks, so
                // '{' becomes %7B and the whole object travels as one filters value.
                queryParams.Add($"filters={Uri.EscapeDataString(filterJson)}");
            }

            return queryParams;
        }
        /// <summary>
        /// Ruft Zeileneinträge ab, die mit einer bestimmten Zeile in einer anderen Tabelle verknüpft sind
        /// </summary>
        /// <param name="tableId">Die Tabellen-ID der zu durchsuchenden Tabelle</param>
        /// <param name="linkRowId">Der Feldname in der Zieltabelle</param>
        /// <param name="linkId">Die ID der verknüpften Zeile in der Quelltabelle</param>
        /// <returns>Liste der Zeileneinträge, die mit der angegebenen Zeile verknüpft sind</returns>
        public async Task<List<BaserowRow>> GetLinkedRowsOfIdAsync(int tableId, string linkRowId, int linkId)
        {
            // Same paging and 404 handling as GetLinkedRowsTypedAsync, but without
            // user_field_names, so each BaserowRow comes back keyed field_{id}.
            _logger?.LogInformation("Loading all linked BaserowRows for table {TableId}, linkRowId: {LinkRowId}, linkId: {LinkId}",
                tableId, linkRowId, linkId);

            var allResults = new List<BaserowRow>();
            int currentPage = 1;
            int pageSize = 200; // Reasonable page size for performance
            bool hasMorePages = true;

            try
            {
                while (hasMorePages)
                {
                    _logger?.LogDebug("Loading page {Page} of linked BaserowRows for table {TableId}", currentPage, tableId);

                    // Build the specific endpoint for linked rows
                    var endpoint = $"api/database/rows/table/{tableId}/?filter__{linkRowId}__link_row_has={linkId}&page={currentPage}&size={pageSize}";

                    // linkRowId is again placed unescaped in the parameter name, as in the typed
                    // variant.
                    var response = await SendRequestAsync<BaserowResponse<BaserowRow>>(HttpMethod.Get, endpoint);

                    // Add results from current page
                    allResults.AddRange(response.Results);

                    _logger?.LogDebug("Loaded {Count} linked BaserowRows from page {Page}, total so far: {Total}",
                        response.Results.Count, currentPage, allResults.Count);

                    // Check if there are more pages
                    hasMorePages = !string.IsNullOrEmpty(response.Next);
                    currentPage++;

                    // Safety check: if we got fewer results than requested, we're probably on the last page
                    if (response.Results.Count < pageSize)
                    {
                        hasMorePages = false;
                    }
                }

                _logger?.LogInformation("Successfully loaded all {Total} linked BaserowRows for table {TableId}", allResults.Count, tableId);
                return allResults;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("404"))
            {
                _logger?.LogWarning("Linked BaserowRows not found for table {TableId}, linkRowId: {LinkRowId}, linkId: {LinkId}",
                    tableId, linkRowId, linkId);
                return new List<BaserowRow>();
            }
        }
        /// <summary>
        /// No user_field_names here, unlike CreateRowTypedAsync, so the row is read and returned
        /// with keys in field_{id} form, as in GetRowAsync.
        /// </summary>
        public async Task<BaserowRow?> CreateRowAsync(int tableId, BaserowRow data)
        {
            _logger?.LogInformation("Creating new BaserowRow in table {TableId}", tableId);
            
            var endpoint = $"api/database/rows/table/{tableId}/";
            var result = await SendRequestAsync<BaserowRow>(HttpMethod.Post, endpoint, data);
            
            _logger?.LogInformation("Successfully created BaserowRow with ID {RowId} in table {TableId}", result.Id, tableId);
            return result;
        }

        /// <summary>
        /// The PATCH sends only the keys present in data. UploadFileToRowAsync relies on this to
        /// change one field and leave the rest of the row alone.
        /// </summary>
        public async Task<BaserowRow?> UpdateRowAsync(int tableId, int rowId, BaserowRow data)
        {
            _logger?.LogInformation("Updating BaserowRow {RowId} in table {TableId}", rowId, tableId);
            
            var endpoint = $"api/database/rows/table/{tableId}/{rowId}/";
            var result = await SendRequestAsync<BaserowRow>(HttpMethod.Patch, endpoint, data);
            
            _logger?.LogInformation("Successfully updated BaserowRow {RowId} in table {TableId}", rowId, tableId);
            return result;
        }

        /// <summary>
        /// Any failure, including authentication and not-found, is logged and reported as false
        /// instead of thrown.
        /// </summary>
        public async Task<bool> DeleteRowAsync(int tableId, int rowId)
        {
            _logger?.LogInformation("Deleting row {RowId} from table {TableId}", rowId, tableId);
            
            var endpoint = $"api/database/rows/table/{tableId}/{rowId}/";
            
            try
            {
                // The reply is read as object only to complete the shared request path; its value
                // is discarded.
                await SendRequestAsync<object>(HttpMethod.Delete, endpoint);
                _logger?.LogInformation("Successfully deleted row {RowId} from table {TableId}", rowId, tableId);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to delete row {RowId} from table {TableId}", rowId, tableId);
                return false;
            }
        }

        /// <summary>
        /// Untyped form of MoveRowTypedAsync: no user_field_names, so the returned row is keyed
        /// field_{id}. Failures are rethrown, not turned into null.
        /// </summary>
        public async Task<BaserowRow?> MoveRowAsync(int tableId, int rowId, int? beforeId = null)
        {
            _logger?.LogInformation("Moving row {RowId} in table {TableId} {Position}",
                rowId, tableId, beforeId.HasValue ? $"before row {beforeId.Value}" : "to end");

            try
            {
                var endpoint = beforeId.HasValue
                    ? $"api/database/rows/table/{tableId}/{rowId}/move/?before_id={beforeId.Value}"
                    : $"api/database/rows/table/{tableId}/{rowId}/move/";

                var result = await SendRequestAsync<BaserowRow>(HttpMethod.Patch, endpoint);

                _logger?.LogInformation("Successfully moved row {RowId} in table {TableId}", rowId, tableId);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to move row {RowId} in table {TableId}", rowId, tableId);
                throw;
            }
        }

        /// <summary>
        /// Same paging and term escaping as SearchRowsTypedAsync, but without user_field_names, so
        /// hits come back as BaserowRow keyed field_{id}.
        /// </summary>
        public async Task<List<BaserowRow>> SearchRowsAsync(int tableId, string searchTerm, string? fieldName = null)
        {
            _logger?.LogInformation("Searching all BaserowRows in table {TableId} for term: '{SearchTerm}' in field: {FieldName}",
                tableId, searchTerm, fieldName ?? "all fields");

            var allResults = new List<BaserowRow>();
            int currentPage = 1;
            int pageSize = 200; // Reasonable page size for performance
            bool hasMorePages = true;

            try
            {
                while (hasMorePages)
                {
                    _logger?.LogDebug("Loading page {Page} of search results for table {TableId}", currentPage, tableId);

                    var queryParams = new List<string>
            {
                $"search={Uri.EscapeDataString(searchTerm)}",
                $"page={currentPage}",
                $"size={pageSize}"
            };

                    if (!string.IsNullOrEmpty(fieldName))
                    {
                        queryParams.Add($"search_field={Uri.EscapeDataString(fieldName)}");
                    }

                    var queryString = "?" + string.Join("&", queryParams);
                    var endpoint = $"api/database/rows/table/{tableId}/{queryString}";

                    var response = await SendRequestAsync<BaserowResponse<BaserowRow>>(HttpMethod.Get, endpoint);

                    // Add results from current page
                    allResults.AddRange(response.Results);

                    _logger?.LogDebug("Loaded {Count} search results from page {Page}, total so far: {Total}",
                        response.Results.Count, currentPage, allResults.Count);

                    // Check if there are more pages
                    hasMorePages = !string.IsNullOrEmpty(response.Next);
                    currentPage++;

                    // Safety check: if we got fewer results than requested, we're probably on the last page
                    if (response.Results.Count < pageSize)
                    {
                        hasMorePages = false;
                    }
                }

                _logger?.LogInformation("Found {Count} matching BaserowRows in total for table {TableId} for search term: '{SearchTerm}'",
                    allResults.Count, tableId, searchTerm);

                return allResults;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error searching BaserowRows in table {TableId} for term: '{SearchTerm}'", tableId, searchTerm);
                throw;
            }
        }

        /// <summary>
        /// Untyped batch create: 200 rows per POST in sequence, without user_field_names. An empty
        /// list returns at once without a request.
        /// </summary>
        public async Task<List<BaserowRow>> CreateRowsBatchAsync(int tableId, List<BaserowRow> rows)
        {
            _logger?.LogInformation("Creating {Count} BaserowRows in batch for table {TableId}", rows.Count, tableId);

            if (rows.Count == 0)
            {
                _logger?.LogWarning("No rows provided for batch creation in table {TableId}", tableId);
                return new List<BaserowRow>();
            }

            var allResults = new List<BaserowRow>();

            try
            {
                // Process in chunks of 200
                for (int i = 0; i < rows.Count; i += 200)
                {
                    var chunk = rows.Skip(i).Take(200).ToList();
                    _logger?.LogDebug("Processing chunk {ChunkIndex}/{TotalChunks} with {ChunkSize} rows",
                        (i / 200) + 1, (int)Math.Ceiling(rows.Count / 200.0), chunk.Count);

                    var batchData = new { items = chunk };
                    var response = await SendRequestAsync<BaserowResponse<BaserowRow>>(HttpMethod.Post,
                        $"api/database/rows/table/{tableId}/batch/", batchData);

                    allResults.AddRange(response.Results);

                    _logger?.LogDebug("Successfully created {Count} BaserowRows in chunk {ChunkIndex}",
                        response.Results.Count, (i / 200) + 1);
                }

                _logger?.LogInformation("Successfully created {Count} BaserowRows in total for table {TableId}",
                    allResults.Count, tableId);

                return allResults;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to create {Count} BaserowRows in batch for table {TableId}",
                    rows.Count, tableId);
                throw;
            }
        }

        /// <summary>
        /// Untyped batch update: same 200-row PATCH chunks and partial-progress behaviour as
        /// CreateRowsBatchAsync.
        /// </summary>
        public async Task<List<BaserowRow>> UpdateRowsBatchAsync(int tableId, List<BaserowRow> rows)
        {
            _logger?.LogInformation("Updating {Count} BaserowRows in batch for table {TableId}", rows.Count, tableId);

            if (rows.Count == 0)
            {
                _logger?.LogWarning("No rows provided for batch update in table {TableId}", tableId);
                return new List<BaserowRow>();
            }

            var allResults = new List<BaserowRow>();

            try
            {
                // Process in chunks of 200
                for (int i = 0; i < rows.Count; i += 200)
                {
                    var chunk = rows.Skip(i).Take(200).ToList();
                    _logger?.LogDebug("Processing chunk {ChunkIndex}/{TotalChunks} with {ChunkSize} rows",
                        (i / 200) + 1, (int)Math.Ceiling(rows.Count / 200.0), chunk.Count);

                    var batchData = new { items = chunk };
                    var response = await SendRequestAsync<BaserowResponse<BaserowRow>>(HttpMethod.Patch,
                        $"api/database/rows/table/{tableId}/batch/", batchData);

                    allResults.AddRange(response.Results);

                    _logger?.LogDebug("Successfully updated {Count} BaserowRows in chunk {ChunkIndex}",
                        response.Results.Count, (i / 200) + 1);
                }

                _logger?.LogInformation("Successfully updated {Count} BaserowRows in total for table {TableId}",
                    allResults.Count, tableId);

                return allResults;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to update {Count} BaserowRows in batch for table {TableId}",
                    rows.Count, tableId);
                throw;
            }
        }

        /// <summary>
        /// Unlike the create and update batches, ids are not chunked: all of them go in one POST.
        /// An empty list still sends a request with items []. Any failure returns false.
        /// </summary>
        public async Task<bool> DeleteRowsBatchAsync(int tableId, List<int> rowIds)
        {
            _logger?.LogInformation("Deleting {Count} rows in batch from table {TableId}", rowIds.Count, tableId);

            // For deletion, we need to send all IDs in a single request
            // Format: { "items": [1, 2, 3] }
            var batchData = new { items = rowIds };

            try
            {
                await SendRequestAsync<object>(HttpMethod.Post,
                    $"api/database/rows/table/{tableId}/batch-delete/", batchData);

                _logger?.LogInformation("Successfully deleted {Count} rows in batch from table {TableId}",
                    rowIds.Count, tableId);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to delete {Count} rows in batch from table {TableId}",
                    rowIds.Count, tableId);
                return false;
            }
        }

        /// <summary>
        /// The workspace, database, table and field create, update and delete methods below add no
        /// logging or catching. Failures surface as the exceptions SendRequestAsync throws.
        /// </summary>
        public async Task<BaserowWorkspace?> CreateWorkspaceAsync(string name)
        {
            var data = new { name };
         
            return await SendRequestAsync<BaserowWorkspace>(HttpMethod.Post, "api/workspaces/", data);
        }

        /// <summary>
        /// The PATCH body carries only the new name.
        /// </summary>
        public async Task<BaserowWorkspace?> UpdateWorkspaceAsync(int workspaceId, string name)
        {
            var data = new { name };
         
            return await SendRequestAsync<BaserowWorkspace>(HttpMethod.Patch, $"api/workspaces/{workspaceId}/", data);
        }

        /// <summary>
        /// The reply is read as object and discarded. Unlike DeleteRowAsync, errors propagate
        /// instead of becoming false.
        /// </summary>
        public async Task DeleteWorkspaceAsync(int workspaceId)
        {
            await SendRequestAsync<object>(HttpMethod.Delete, $"api/workspaces/{workspaceId}/");
        }

        /// <summary>
        /// type = "database" selects the kind of application to create, so the body is {"name":
        /// ..., "type": "database"}.
        /// </summary>
        public async Task<BaserowDatabase?> CreateDatabaseAsync(int workspaceId, string name)
        {
            var data = new { name, type = "database" };
            
            return await SendRequestAsync<BaserowDatabase>(HttpMethod.Post, $"api/applications/workspace/{workspaceId}/", data);
        }

        public async Task<BaserowDatabase?> UpdateDatabaseAsync(int databaseId, string name)
        {
            var data = new { name };
            
            return await SendRequestAsync<BaserowDatabase>(HttpMethod.Patch, $"api/applications/{databaseId}/", data);
        }

        public async Task DeleteDatabaseAsync(int databaseId)
        {
            await SendRequestAsync<object>(HttpMethod.Delete, $"api/applications/{databaseId}/");
        }

        public async Task<BaserowTable?> CreateTableAsync(int databaseId, string name)
        {
            var data = new { name };
            
            return await SendRequestAsync<BaserowTable>(HttpMethod.Post, $"api/database/tables/database/{databaseId}/", data);
        }

        public async Task<BaserowTable?> UpdateTableAsync(int tableId, string name)
        {
            var data = new { name };
            
            return await SendRequestAsync<BaserowTable>(HttpMethod.Patch, $"api/database/tables/{tableId}/", data);
        }

        public async Task DeleteTableAsync(int tableId)
        {
            await SendRequestAsync<object>(HttpMethod.Delete, $"api/database/tables/{tableId}/");
        }

        /// <summary>
        /// type_config is written even when null, as JSON null, because the options do not skip
        /// null values.
        /// </summary>
        public async Task<BaserowField?> CreateFieldAsync(int tableId, string name, string type, object? typeConfig = null)
        {
            var data = new { name, type, type_config = typeConfig };
            return await SendRequestAsync<BaserowField>(HttpMethod.Post, $"api/database/fields/table/{tableId}/", data);
        }

        /// <summary>
        /// Only non-null arguments enter the dictionary, so null means 'leave unchanged'; with both
        /// null the PATCH body is {}.
        /// </summary>
        public async Task<BaserowField?> UpdateFieldAsync(int fieldId, string? name = null, object? typeConfig = null)
        {
            var data = new Dictionary<string, object?>();
            
            if (name != null) data["name"] = name;
            if (typeConfig != null) data["type_config"] = typeConfig;
            
            return await SendRequestAsync<BaserowField>(HttpMethod.Patch, $"api/database/fields/{fieldId}/", data);
        }

        public async Task DeleteFieldAsync(int fieldId)
        {
            await SendRequestAsync<object>(HttpMethod.Delete, $"api/database/fields/{fieldId}/");
        }
        /// <summary>
        /// Unlike GetFieldIdByNameAsync, the name match here is exact and case-sensitive, so
        /// 'status' does not find 'Status'.
        /// </summary>
        public async Task<List<SelectOption>> GetSelectOptionsOfFieldName(int tableId, string fieldName)
        {
            var result = new List<SelectOption>(); 
            try
            {  
                var field = (await GetFieldsAsync(tableId)).FirstOrDefault(f => f.Name == fieldName);
                if (field != null)
                {
                    if (field.SelectOptions.HasValue)
                    {
                        // Only the Value of the nullable SelectOptions is handed to
                        // BaserowTypeConverter, and its list replaces the empty default.
                        result = BaserowTypeConverter.ConvertToSelectOptionList(field.SelectOptions.Value);
                    } 
                }
            }
            catch (Exception)
            {
                // A missing field or a field without options gives an empty list; a failure throws.
                throw;
            }
            return result; 
        }

        
        /// <summary>
        /// Builds CSV text in memory: one header line of quoted field names, then one line per row
        /// with every cell quoted. maxRows sets both the page size and the final cut, and since no
        /// page is passed, GetRowsAsync still reads every page. Example: maxRows 50 on 450 rows
        /// makes 9 requests of 50 and keeps the first 50. With maxRows null the page size is 1000
        /// and nothing is cut.
        /// </summary>
        public async Task<string> ExportTableToCsvAsync(int tableId, int? maxRows = null)
        {
            var fields = await GetFieldsAsync(tableId);
            var rows = (await GetRowsAsync(tableId, size: maxRows ?? 1000)).Take(maxRows ?? int.MaxValue);
            
            var csv = new StringBuilder();
            
            // Header
            csv.AppendLine(string.Join(",", fields.Select(f => $"\"{f.Name}\"")));
            
            // Daten
            foreach (var row in rows)
            {
                var values = fields.Select(field =>
                {
                    // Rows come without user_field_names, so each cell is keyed "field_{id}".
                    var key = $"field_{field.Id}";
                    // A missing key and a null value both become empty cells; any other value is
                    // written through ToString.
                    var value = row.ContainsKey(key) ? row[key]?.ToString() ?? "" : "";
                    // Embedded quotes are doubled, so He said "hi" becomes "He said ""hi""".
                    return $"\"{value.Replace("\"", "\"\"")}\"";
                });
                // AppendLine ends each record with Environment.NewLine, so line endings follow the
                // host platform.
                csv.AppendLine(string.Join(",", values));
            }
            
            return csv.ToString();
        }

       
        /// <summary>
        /// Starts both requests before awaiting either, so they run concurrently. Table is null on
        /// a 404, while a failure in the fields request throws out of WhenAll. The awaits after
        /// WhenAll only read results that are already complete.
        /// </summary>
        public async Task<(BaserowTable? Table, List<BaserowField> Fields)> GetTableSchemaAsync(int tableId)
        {
            var tableTask = GetTableAsync(tableId);
            var fieldsTask = GetFieldsAsync(tableId);
            
            await Task.WhenAll(tableTask, fieldsTask);
            
            return (await tableTask, await fieldsTask);
        }

        /// <summary>
        /// Returns a single page with its paging data. Unlike GetRowsTypedAsync, it does not touch
        /// the options, so UserFieldNames stays as the caller set it and decides whether keys are
        /// column names or field_{id}.
        /// </summary>
        public async Task<BaserowResponse<BaserowRow>> GetRowsDetailedAsync(int tableId, BaserowQueryOptions? options = null)
        {
            var queryParams = BuildQueryParams(options ?? new BaserowQueryOptions());
            var queryString = queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "";
            
            var endpoint = $"api/database/rows/table/{tableId}/{queryString}";
            
            return await SendRequestAsync<BaserowResponse<BaserowRow>>(HttpMethod.Get, endpoint);
        }
        /// <summary>
        /// Lädt eine Datei zu Baserow hoch
        /// </summary>
        /// <param name="fileStream">Der Dateiinhalt als Stream</param>
        /// <param name="fileName">Der Name der Datei</param>
        /// <returns>BaserowUploadedFile Objekt mit Informationen zur hochgeladenen Datei</returns>
        public async Task<BaserowUploadedFile> UploadFileAsync(Stream fileStream, string fileName)
        {
            // This method builds its own multipart request instead of using SendRequestAsync, so
            // it calls authentication explicitly to set the header.
            await EnsureAuthenticatedAsync();

            // Disposing the multipart content also disposes the StreamContent and with it the
            // caller's stream, so fileStream cannot be used after this method returns.
            using var content = new MultipartFormDataContent();
            var streamContent = new StreamContent(fileStream);

            streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            // Sent as the form part named 'file' with the given file name and a fixed
            // application/octet-stream type.
            content.Add(streamContent, "file", fileName);

            var request = new HttpRequestMessage(HttpMethod.Post, "api/user-files/upload-file/")
            {
                Content = content
            };

            try
            {
                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // This message contains the status name, such as NotFound, not its number, so
                    // Contains("404") filters do not match it. The catch below logs it and
                    // rethrows.
                    throw new HttpRequestException($"Upload fehlgeschlagen: {response.StatusCode} - {responseContent}");
                }

                // A JSON null body deserializes to null despite the non-nullable return type.
                return JsonSerializer.Deserialize<BaserowUploadedFile>(responseContent, _jsonOptions);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to upload file to Baserow");
                throw;
            }
        }

        /// <summary>
        /// Lädt eine Datei hoch und fügt sie zu einem Datei-Feld einer Zeile hinzu
        /// </summary>
        /// <param name="tableId">Die Tabellen-ID</param>
        /// <param name="rowId">Die Zeilen-ID, zu der die Datei hinzugefügt werden soll</param>
        /// <param name="fieldId">Die Feld-ID (z.B. "field_13882")</param>
        /// <param name="fileStream">Der Dateiinhalt als Stream</param>
        /// <param name="fileName">Der Name der Datei</param>
        /// <returns>Die aktualisierte Zeile</returns>
        public async Task<BaserowRow?> UploadFileToRowAsync(int tableId, int rowId, string fieldId, Stream fileStream, string fileName)
        {
            // Makes three requests in order: upload the file, read the row, then PATCH the one
            // field. The upload happens before the row is checked, so a missing row leaves an
            // uploaded file attached to nothing.
            try
            {
                _logger?.LogDebug("Starting file upload to row. TableId: {TableId}, RowId: {RowId}, FieldId: {FieldId}, FileName: {FileName}",
                    tableId, rowId, fieldId, fileName);

                // 1. Datei hochladen
                var uploadedFile = await UploadFileAsync(fileStream, fileName);

                _logger?.LogDebug("File uploaded successfully. FileId: {FileId}, Name: {Name}, Url: {Url}",
                    uploadedFile.Id, uploadedFile.Name, uploadedFile.Url);

                // 2. Aktuelle Zeile abrufen
                var currentRow = await GetRowAsync(tableId, rowId);
                // GetRowAsync turns a 404 into null. That case becomes an
                // InvalidOperationException here, which the outer catch logs and rethrows.
                if (currentRow == null)
                {
                    _logger?.LogError("Row {RowId} not found in table {TableId}", rowId, tableId);
                    throw new InvalidOperationException($"Row {rowId} not found in table {tableId}");
                }

                _logger?.LogDebug("Current row data keys: {Keys}",
                    string.Join(", ", currentRow.Keys));

                // 3. Bestehende Dateien im Feld abrufen
                var existingFiles = new List<object>();

                // fieldId must match the row's keys, which GetRowAsync returns as field_{id}, for
                // example 'field_13882'. A missing key or a null value starts from an empty list.
                if (currentRow.TryGetValue(fieldId, out var existingValue) && existingValue != null)
                {
                    _logger?.LogDebug("Found existing value in field {FieldId}, type: {Type}, value: {Value}",
                        fieldId, existingValue.GetType().Name, existingValue.ToString());

                    // Versuche zu konvertieren, unabhängig vom Container-Typ
                    if (existingValue is JsonElement jsonElement)
                    {
                        // JsonElement kann Array oder anderes behandeln
                        if (jsonElement.ValueKind == JsonValueKind.Array)
                        {
                            // Each existing file stays a raw JsonElement, which serializes back to
                            // the same JSON object, so earlier attachments are sent back
                            // unchanged.
                            foreach (var item in jsonElement.EnumerateArray())
                            {
                                existingFiles.Add(item);
                            }
                        }
                        // Falls es kein Array ist, ignorieren wir es
                    }
                    else if (existingValue is IEnumerable<object> enumerable)
                    {
                        // Wenn es bereits eine Liste von object ist, kopieren wir die Referenzen
                        existingFiles.AddRange(enumerable);
                    }
                    else if (existingValue is System.Array arrayValue)
                    {
                        // Fallback für sonstige Arrays
                        foreach (var item in arrayValue)
                        {
                            // Values that are dropped here are lost from the field, since the
                            // PATCH below replaces its whole list with just the new file.
                            existingFiles.Add(item);
                        }
                    }
                    // Wenn es kein enumerierbarer Typ ist, ignorieren wir es
                }
                else
                {
                    _logger?.LogDebug("No existing files found in field {FieldId}", fieldId);
                }

                _logger?.LogDebug("Found {ExistingFileCount} existing files in field {FieldId}",
                    existingFiles.Count, fieldId);
                // 4. Neue Datei als Referenz hinzufügen
                var newFileReference = new
                {
                    name = uploadedFile.Name,
                    size = uploadedFile.Size,
                    mime_type = uploadedFile.MimeType,
                    url = uploadedFile.Url,
                    image_width = uploadedFile.ImageWidth,
                    image_height = uploadedFile.ImageHeight,
                    is_image = uploadedFile.IsImage
                };

                // Appended last: with two existing files the field is sent as a list of three, the
                // new one at the end.
                existingFiles.Add(newFileReference);

                _logger?.LogDebug("Total files to update: {TotalFileCount}", existingFiles.Count);
                // 5. Zeile aktualisieren
                var updateData = new BaserowRow
                {
                    [fieldId] = existingFiles
                };

                // The whole update is serialized for this debug log whenever a logger exists, even
                // if debug logging is off.
                _logger?.LogDebug("Updating row with data: {Data}", JsonSerializer.Serialize(updateData, _jsonOptions));

                // updateData holds only fieldId, so the PATCH replaces that field's file list and
                // leaves the other columns untouched.
                var result = await UpdateRowAsync(tableId, rowId, updateData);

                _logger?.LogInformation("Successfully uploaded file {FileName} to row {RowId} in table {TableId}",
                    fileName, rowId, tableId);

                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to upload file to row {RowId} in table {TableId}", rowId, tableId);
                throw;
            }
        }

        /// <summary>
        /// Erstellt mehrere Zeilen gleichzeitig in Batches (max 200 pro Batch) mit Datei-Uploads
        /// </summary>
        /// <typeparam name="T">Der Typ der zu erstellenden Zeilen</typeparam>
        /// <param name="tableId">Die Tabellen-ID</param>
        /// <param name="rowsWithFiles">Die zu erstellenden Zeilen mit ihren Dateien als typisierte Objekte</param>
        /// <returns>Die erstellten Zeilen als typisierte Objekte</returns>
        public async Task<List<T>> CreateRowsBatchWithFilesTypedAsync<T>(int tableId, List<RowWithFiles<T>> rowsWithFiles) where T : class
        {
            _logger?.LogInformation("Creating {Count} rows in batch with file uploads for table {TableId} with type {TypeName}",
                rowsWithFiles.Count, tableId, typeof(T).Name);

            if (rowsWithFiles.Count == 0)
            {
                _logger?.LogWarning("No rows provided for batch creation with files in table {TableId}", tableId);
                return new List<T>();
            }

            // 1. Alle Dateien zuerst hochladen und Referenzen sammeln
            var rowsToCreate = new List<T>();
            // Pairs each accepted row with its uploads. The RowData objects here and in
            // rowsToCreate are the same references, so properties set in step 2 are what step 3
            // sends, and the caller's objects change too.
            var rowsWithUploadedFiles = new List<(T RowData, List<(string FieldName, object FileReference)> UploadedFiles)>();

            for (int i = 0; i < rowsWithFiles.Count; i++)
            {
                var rowWithFiles = rowsWithFiles[i];
                var uploadedFilesForRow = new List<(string FieldName, object FileReference)>();
                // Set on the first failed upload. The row's remaining files are skipped, and files
                // already uploaded for it stay on the server unreferenced.
                bool uploadFailed = false;

                try
                {
                    _logger?.LogDebug("Processing row {RowIndex}/{TotalRows} with {FileCount} files",
                        i + 1, rowsWithFiles.Count, rowWithFiles.Files.Count);

                    // Alle Dateien für diese Zeile hochladen
                    foreach (var fileUpload in rowWithFiles.Files)
                    {
                        try
                        {
                            _logger?.LogDebug("Uploading file {FileName} for field {FieldName}",
                                fileUpload.FileName, fileUpload.FieldName);

                            // Uploads run one at a time, row by row, and each call disposes the
                            // FileStream it is given.
                            var uploadedFile = await UploadFileAsync(fileUpload.FileStream, fileUpload.FileName);

                            // Same reference shape as in UploadFileToRowAsync; the upload's Id is
                            // only logged, not sent.
                            var fileReference = new
                            {
                                name = uploadedFile.Name,
                                size = uploadedFile.Size,
                                mime_type = uploadedFile.MimeType,
                                url = uploadedFile.Url,
                                image_width = uploadedFile.ImageWidth,
                                image_height = uploadedFile.ImageHeight,
                                is_image = uploadedFile.IsImage
                            };

                            uploadedFilesForRow.Add((fileUpload.FieldName, fileReference));

                            _logger?.LogDebug("Successfully uploaded file {FileName} (Id: {FileId})",
                                fileUpload.FileName, uploadedFile.Id);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(ex, "Failed to upload file {FileName} for field {FieldName} in row {RowIndex}. Row will be excluded from batch.",
                                fileUpload.FileName, fileUpload.FieldName, i + 1);
                            uploadFailed = true;
                            break;
                        }
                    }

                    // Nur wenn alle Uploads erfolgreich waren, Zeile zur Liste hinzufügen
                    if (!uploadFailed)
                    {
                        // A row with no files passes too and is created without attachments.
                        rowsToCreate.Add(rowWithFiles.RowData);
                        rowsWithUploadedFiles.Add((rowWithFiles.RowData, uploadedFilesForRow));

                        _logger?.LogDebug("Row {RowIndex} prepared successfully with {FileCount} uploaded files", 
                            i + 1, uploadedFilesForRow.Count);
                    }
                    else
                    {
                        _logger?.LogWarning("Row {RowIndex} excluded from batch due to file upload failure", i + 1);
                    }
                }
                catch (Exception ex)
                {
                    // A failure outside the per-file catch also drops only this row; the loop
                    // continues with the next one.
                    _logger?.LogError(ex, "Unexpected error processing row {RowIndex}. Row will be excluded from batch.", i + 1);
                }
            }

            // Reached only when every row failed, since an empty rowsWithFiles already returned
            // above.
            if (rowsToCreate.Count == 0)
            {
                _logger?.LogWarning("No rows to create after file upload processing. All uploads failed.");
                return new List<T>();
            }

            _logger?.LogInformation("Successfully prepared {SuccessCount} out of {TotalCount} rows for batch creation",
                rowsToCreate.Count, rowsWithFiles.Count);

            // 2. Datei-Referenzen den entsprechenden Feldern im typisierten Objekt zuweisen
            for (int i = 0; i < rowsWithUploadedFiles.Count; i++)
            {
                var rowData = rowsWithUploadedFiles[i].RowData;
                // Uploads for the same field are collected into one list by the grouping below.
                // Example: two files for 'Attachments' give a single list of two references.
                var fieldReferences = rowsWithUploadedFiles[i].UploadedFiles;

                // Gruppiere Dateien nach Feldname
                var fieldGroups = fieldReferences.GroupBy(f => f.FieldName)
                    .ToDictionary(g => g.Key, g => g.Select(f => f.FileReference).ToList());

                // Versuche, die Feldnamen in der Klasse zu finden und zu setzen
                foreach (var group in fieldGroups)
                {
                    var fieldName = group.Key;
                    var fileReferences = group.Value;

                    // Finde Property mit dem gegebenen Feldnamen
                    var property = typeof(T).GetProperty(fieldName);
                    // The field name is looked up as a public C# property name, case-sensitively,
                    // not as a column name. A miss or a read-only property only logs a warning,
                    // and the row is still created without those files.
                    if (property != null && property.CanWrite)
                    {
                        // The references are round-tripped through JSON into the property's own
                        // type, so any type whose JSON shape fits a list of such objects works. A
                        // mismatch only logs a warning.
                        try
                        {
                            // Setze die Dateireferenzen, umgewandelt in den Typ der Property (z.B. List<FileReference>)
                            property.SetValue(rowData, JsonSerializer.Deserialize(JsonSerializer.Serialize(fileReferences, _jsonOptions), property.PropertyType, _jsonOptions));
                            _logger?.LogDebug("Attached {FileCount} files to field {FieldName} in row", 
                                fileReferences.Count, fieldName);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "Failed to attach files to property {FieldName}. Property may not be compatible with file list.", fieldName);
                        }
                    }
                    else
                    {
                        _logger?.LogWarning("Property {FieldName} not found or not writable on type {TypeName}", fieldName, typeof(T).Name);
                    }
                }
            }
            // 3. Zeilen in Batches erstellen
            try
            {
                // Goes through the typed batch path, 200 rows per request with user_field_names.
                // If this step fails, every file uploaded in step 1 is left without a row.
                var result = await CreateRowsBatchTypedAsync(tableId, rowsToCreate);

                _logger?.LogInformation("Successfully created {Count} rows with files in table {TableId}",
                    result.Count, tableId);

                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to create rows in batch for table {TableId} after successful file uploads", tableId);
                throw;
            }
        }

        /// <summary>
        /// Ruft Kommentare für eine bestimmte Zeile in einer Tabelle ab
        /// </summary>
        /// <param name="tableId">ID der Tabelle</param>
        /// <param name="rowId">ID der Zeile</param>
        /// <param name="page">Optionaler Seitenparameter</param>
        /// <param name="size">Optionale Seitengröße</param>
        /// <returns>Kommentarantwort mit Paginierung</returns>
        public async Task<BaserowCommentResponse> GetRowCommentsAsync(int tableId, int rowId, int? page = null, int? size = null)
        {
            _logger?.LogInformation("Retrieving comments for row {RowId} in table {TableId}", rowId, tableId);

            var queryParams = new List<string>();
            if (page.HasValue) queryParams.Add($"page={page.Value}");
            if (size.HasValue) queryParams.Add($"size={size.Value}");

            // page and size are added only when given; with neither, the endpoint ends in
            // /comments/ with no query. A single page is returned, not the full list.
            var queryString = queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "";
            var endpoint = $"api/database/rows/table/{tableId}/{rowId}/comments/{queryString}";

            try
            {
                var result = await SendRequestAsync<BaserowCommentResponse>(HttpMethod.Get, endpoint);

                _logger?.LogInformation("Retrieved {Count} comments for row {RowId}", result.Results.Count, rowId);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to retrieve comments for row {RowId} in table {TableId}", rowId, tableId);
                throw;
            }
        }

        /// <summary>
        /// Erstellt einen Kommentar für eine bestimmte Zeile in einer Tabelle
        /// </summary>
        /// <param name="tableId">ID der Tabelle</param>
        /// <param name="rowId">ID der Zeile</param>
        /// <param name="comment">Kommentar im kompatiblen Format (z.B. String oder benutzerdefiniertes Objekt)</param>
        /// <returns>Erstellter Kommentar</returns>
        public async Task<BaserowComment> CreateRowCommentAsync(int tableId, int rowId, object comment)
        {
            _logger?.LogInformation("Creating comment for row {RowId} in table {TableId}", rowId, tableId);

            // Serialized with the snake_case options, so TableId and RowId go out as table_id and
            // row_id unless the request type names them itself. comment is passed through as any
            // object.
            var request = new CreateCommentRequest
            {
                TableId = tableId,
                RowId = rowId,
                Comment = comment
            };

            try
            {
                var result = await SendRequestAsync<BaserowComment>(HttpMethod.Post, "api/row_comments/", request);

                _logger?.LogInformation("Successfully created comment {CommentId} for row {RowId}", result.Id, rowId);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to create comment for row {RowId} in table {TableId}", rowId, tableId);
                throw;
            }
        }

        /// <summary>
        /// Aktualisiert einen bestehenden Kommentar
        /// </summary>
        /// <param name="commentId">ID des Kommentars</param>
        /// <param name="comment">Neuer Kommentar im kompatiblen Format</param>
        /// <returns>Aktualisierter Kommentar</returns>
        public async Task<BaserowComment> UpdateRowCommentAsync(int commentId, object comment)
        {
            _logger?.LogInformation("Updating comment {CommentId}", commentId);

            // Only the new comment content is sent; the comment is chosen by commentId in the
            // path.
            var request = new UpdateCommentRequest
            {
                Comment = comment
            };

            try
            {
                var result = await SendRequestAsync<BaserowComment>(HttpMethod.Patch, $"api/row_comments/{commentId}/", request);

                _logger?.LogInformation("Successfully updated comment {CommentId}", commentId);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to update comment {CommentId}", commentId);
                throw;
            }
        }

        /// <summary>
        /// Löscht einen Kommentar
        /// </summary>
        /// <param name="commentId">ID des Kommentars</param>
        /// <returns>True wenn erfolgreich gelöscht, False sonst</returns>
        public async Task<bool> DeleteRowCommentAsync(int commentId)
        {
            // Returns false on any failure, including authentication errors, instead of throwing.
            _logger?.LogInformation("Deleting comment {CommentId}", commentId);

            try
            {
                await SendRequestAsync<object>(HttpMethod.Delete, $"api/row_comments/{commentId}/");

                _logger?.LogInformation("Successfully deleted comment {CommentId}", commentId);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to delete comment {CommentId}", commentId);
                return false;
            }
        }

        /// <summary>
        /// Ruft einen einzelnen Kommentar ab
        /// </summary>
        /// <param name="commentId">ID des Kommentars</param>
        /// <returns>Kommentar</returns>
        public async Task<BaserowComment> GetRowCommentAsync(int commentId)
        {
            _logger?.LogInformation("Retrieving comment {CommentId}", commentId);

            try
            {
                var result = await SendRequestAsync<BaserowComment>(HttpMethod.Get, $"api/row_comments/{commentId}/");

                _logger?.LogInformation("Successfully retrieved comment {CommentId}", commentId);
                return result;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("404"))
            {
                // Unlike the other single-item getters, a 404 is not turned into null: it is
                // logged as a warning and rethrown. The catch below does not see it, because a
                // rethrow inside one catch clause is not caught by its sibling clauses.
                _logger?.LogWarning("Comment {CommentId} not found", commentId);
                throw;
            }
            catch (Exception ex)
            {
                // Every other failure is logged as an error and rethrown, so callers always get a
                // comment or an exception.
                _logger?.LogError(ex, "Failed to retrieve comment {CommentId}", commentId);
                throw;
            }
        }
    }
}
