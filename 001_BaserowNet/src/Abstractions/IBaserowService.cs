using System.Linq.Expressions;
using Basrow.Net.Utils;
using Baserow.Net.Models;
using Baserow.Net.Models.References;

namespace Baserow.Net.Abstractions
{
    /// <summary>
    /// Provides methods for interacting with the Baserow API, including CRUD operations for workspaces, databases, tables, fields, and rows.
    /// </summary>
    public interface IBaserowService
    {
        #region Workspace Operations

        /// <summary>
        /// Gets all workspaces belonging to the authenticated user.
        /// </summary>
        /// <returns>A list of workspace objects.</returns>
        /// <exception cref="HttpRequestException">Thrown when the API request fails.</exception>
        /// <exception cref="UnauthorizedAccessException">Thrown when the API returns a 401 status code.</exception>
        Task<List<BaserowWorkspace>> GetWorkspacesAsync();

        /// <summary>
        /// Gets a workspace by its ID.
        /// </summary>
        /// <param name="workspaceId">The ID of the workspace to retrieve.</param>
        /// <returns>The workspace object.</returns>
        Task<BaserowWorkspace?> GetWorkspaceAsync(int workspaceId);

        /// <summary>
        /// Creates a new workspace.
        /// </summary>
        /// <param name="name">The name of the new workspace.</param>
        /// <returns>The created workspace object.</returns>
        Task<BaserowWorkspace> CreateWorkspaceAsync(string name);

        /// <summary>
        /// Updates an existing workspace.
        /// </summary>
        /// <param name="workspaceId">The ID of the workspace to update.</param>
        /// <param name="name">The new name for the workspace.</param>
        /// <returns>The updated workspace object.</returns>
        Task<BaserowWorkspace> UpdateWorkspaceAsync(int workspaceId, string name);

        /// <summary>
        /// Deletes a workspace.
        /// </summary>
        /// <param name="workspaceId">The ID of the workspace to delete.</param>
        Task DeleteWorkspaceAsync(int workspaceId);

        #endregion

        #region Database Operations

        /// <summary>
        /// Gets all databases in a workspace.
        /// </summary>
        /// <param name="workspaceId">The ID of the workspace.</param>
        /// <returns>A list of database objects.</returns>
        Task<List<BaserowDatabase>> GetDatabasesAsync(int workspaceId);

        /// <summary>
        /// Gets a database by its ID.
        /// </summary>
        /// <param name="databaseId">The ID of the database to retrieve.</param>
        /// <returns>The database object.</returns>
        Task<BaserowDatabase?> GetDatabaseAsync(int databaseId);

        /// <summary>
        /// Creates a new database in a workspace.
        /// </summary>
        /// <param name="workspaceId">The ID of the workspace where the database should be created.</param>
        /// <param name="name">The name of the new database.</param>
        /// <returns>The created database object.</returns>
        Task<BaserowDatabase> CreateDatabaseAsync(int workspaceId, string name);

        /// <summary>
        /// Updates an existing database.
        /// </summary>
        /// <param name="databaseId">The ID of the database to update.</param>
        /// <param name="name">The new name for the database.</param>
        /// <returns>The updated database object.</returns>
        Task<BaserowDatabase> UpdateDatabaseAsync(int databaseId, string name);

        /// <summary>
        /// Deletes a database.
        /// </summary>
        /// <param name="databaseId">The ID of the database to delete.</param>
        Task DeleteDatabaseAsync(int databaseId);

        #endregion

        #region Table Operations

        /// <summary>
        /// Gets all tables in a database.
        /// </summary>
        /// <param name="databaseId">The ID of the database.</param>
        /// <returns>A list of table objects.</returns>
        Task<List<BaserowTable>> GetTablesAsync(int databaseId);

        /// <summary>
        /// Gets a table by its ID.
        /// </summary>
        /// <param name="tableId">The ID of the table to retrieve.</param>
        /// <returns>The table object.</returns>
        Task<BaserowTable?> GetTableAsync(int tableId);

        /// <summary>
        /// Creates a new table in a database.
        /// </summary>
        /// <param name="databaseId">The ID of the database where the table should be created.</param>
        /// <param name="name">The name of the new table.</param>
        /// <returns>The created table object.</returns>
        Task<BaserowTable> CreateTableAsync(int databaseId, string name);

        /// <summary>
        /// Updates an existing table.
        /// </summary>
        /// <param name="tableId">The ID of the table to update.</param>
        /// <param name="name">The new name for the table.</param>
        /// <returns>The updated table object.</returns>
        Task<BaserowTable> UpdateTableAsync(int tableId, string name);

        /// <summary>
        /// Deletes a table.
        /// </summary>
        /// <param name="tableId">The ID of the table to delete.</param>
        Task DeleteTableAsync(int tableId);

        #endregion

        #region Field Operations

        /// <summary>
        /// Gets all fields in a table.
        /// </summary>
        /// <param name="tableId">The ID of the table.</param>
        /// <returns>A list of field objects.</returns>
        Task<List<BaserowField>> GetFieldsAsync(int tableId);

        /// <summary>
        /// Gets a field by its ID.
        /// </summary>
        /// <param name="fieldId">The ID of the field to retrieve.</param>
        /// <returns>The field object.</returns>
        Task<BaserowField?> GetFieldAsync(int fieldId);

        /// <summary>
        /// Gets the ID of a field by its name within a table.
        /// </summary>
        /// <param name="tableId">The ID of the table.</param>
        /// <param name="fieldName">The name of the field.</param>
        Task<string?> GetFieldIdByNameAsync(int tableId, string fieldName);

        /// <summary>
        /// Creates a new field in a table.
        /// </summary>
        /// <param name="tableId">The ID of the table where the field should be created.</param>
        /// <param name="name">The name of the new field.</param>
        /// <param name="type">The Baserow field type (e.g., 'text', 'number', 'boolean').</param>
        /// <param name="typeConfig">Optional object containing field-specific configuration (e.g., select options, number format).</param>
        /// <returns>The created field object.</returns>
        Task<BaserowField> CreateFieldAsync(int tableId, string name, string type, object? typeConfig = null);

        /// <summary>
        /// Updates an existing field.
        /// </summary>
        /// <param name="fieldId">The ID of the field to update.</param>
        /// <param name="name">The new name for the field (can be null to keep the current name).</param>
        /// <param name="typeConfig">Optional object containing type-specific configuration.</param>
        /// <returns>The updated field object.</returns>
        Task<BaserowField> UpdateFieldAsync(int fieldId, string? name = null, object? typeConfig = null);

        /// <summary>
        /// Deletes a field.
        /// </summary>
        /// <param name="fieldId">The ID of the field to delete.</param>
        Task DeleteFieldAsync(int fieldId);

        /// <summary>
        /// The result type allows null as well as an empty list, so callers must handle both cases.
        /// </summary>
        Task<List<SelectOption>?> GetSelectOptionsOfFieldName(int tableId, string fieldName);
        #endregion

        #region Row Operations

        /// <summary>
        /// Gets rows from a table with optional pagination.
        /// </summary>
        /// <param name="tableId">The ID of the table.</param>
        /// <param name="page">Optional page number for pagination (starts at 1).</param>
        /// <param name="size">Optional number of rows per page.</param>
        /// <returns>A list of row objects with raw data.</returns>
        Task<List<BaserowRow>> GetRowsAsync(int tableId, int? page = null, int? size = null);

        /// <summary>
        /// Gets a row by its ID.
        /// </summary>
        /// <param name="tableId">The ID of the table containing the row.</param>
        /// <param name="rowId">The ID of the row to retrieve.</param>
        /// <returns>The row object with raw data.</returns>
        Task<BaserowRow?> GetRowAsync(int tableId, int rowId);

        /// <summary>
        /// Gets linked rows of an id parameter by using a filter query in table data.
        /// </summary>
        /// <param name="tableId">The ID of the table.</param>
        /// <param name="linkRowId">An id, i.e. linktRow or  OrderId</param>
        /// <param name="linkId">The ID of the linkRow or OrderID from table data</param>
        /// <returns>A list of row objects with raw data.</returns>
        Task<List<BaserowRow>> GetLinkedRowsOfIdAsync(int tableId, string linkRowId, int linkId);

        /// <summary>
        /// Creates a new row in a table.
        /// </summary>
        /// <param name="tableId">The ID of the table where the row should be created.</param>
        /// <param name="data">A BaserowRow object containing the raw data for the new row. Field names should be in the format "field_{id}".</param>
        /// <returns>The created row object with raw data.</returns>
        Task<BaserowRow> CreateRowAsync(int tableId, BaserowRow data);

        /// <summary>
        /// Updates an existing row.
        /// </summary>
        /// <param name="tableId">The ID of the table containing the row.</param>
        /// <param name="rowId">The ID of the row to update.</param>
        /// <param name="data">A BaserowRow object containing the raw updated data. Field names should be in the format "field_{id}".</param>
        /// <returns>The updated row object with raw data.</returns>
        Task<BaserowRow> UpdateRowAsync(int tableId, int rowId, BaserowRow data);

        /// <summary>
        /// Deletes a row.
        /// </summary>
        /// <param name="tableId">The ID of the table containing the row.</param>
        /// <param name="rowId">The ID of the row to delete.</param>
        /// <returns>True if the row was successfully deleted; otherwise, false.</returns>
        Task<bool> DeleteRowAsync(int tableId, int rowId);

        /// <summary>
        /// Moves a row to a new position in the table.
        /// </summary>
        /// <param name="tableId">The ID of the table containing the row.</param>
        /// <param name="rowId">The ID of the row to move.</param>
        /// <param name="beforeId">Optional ID of a row to place this row before. If null, the row will be placed at the end.</param>
        /// <returns>The moved row object with raw data.</returns>
        Task<BaserowRow> MoveRowAsync(int tableId, int rowId, int? beforeId = null);

        #endregion

        #region Typed Row Operations

        /// <summary>
        /// Gets rows from a table with strongly-typed mapping.
        /// </summary>
        Task<BaserowResponse<T>> GetRowsTypedAsync<T>(int tableId, BaserowQueryOptions? options = null) where T : class;

        /// <summary>
        /// Gets a single row from a table with strongly-typed mapping.
        /// </summary>
        Task<T?> GetRowTypedAsync<T>(int tableId, int rowId) where T : class;

        /// <summary>
        /// Gets rows from a table with strongly-typed mapping, returning just the items list.
        /// </summary>
        Task<List<T>> GetRowsTypedListAsync<T>(int tableId, BaserowQueryOptions? options = null) where T : class;

        /// <summary>
        /// Gets linked rows of an id parameter by using a filter query in table data, with strongly-typed mapping.
        /// </summary>
        Task<List<T>> GetLinkedRowsTypedAsync<T>(int tableId, string linkRowId, int linkId) where T : class;

        /// <summary>
        /// Creates a new row with a strongly-typed object.
        /// </summary>
        Task<T?> CreateRowTypedAsync<T>(int tableId, T data) where T : class;

        /// <summary>
        /// Updates an existing row with a strongly-typed object.
        /// </summary>
        Task<T?> UpdateRowTypedAsync<T>(int tableId, int rowId, T data) where T : class;

        /// <summary>
        /// Moves a row and returns the result as a strongly-typed object.
        /// </summary>
        Task<T> MoveRowTypedAsync<T>(int tableId, int rowId, int? beforeId = null) where T : class;

        /// <summary>
        /// Creates multiple rows in a single batch operation with strongly-typed objects.
        /// </summary>
        Task<List<T>> CreateRowsBatchTypedAsync<T>(int tableId, List<T> rows) where T : class;

        /// <summary>
        /// Updates multiple rows in a single batch operation with strongly-typed objects.
        /// </summary>
        Task<List<T>> UpdateRowsBatchTypedAsync<T>(int tableId, List<T> rows) where T : class;

        /// <summary>
        /// Searches for rows containing specified text in a field and converts them to strongly-typed objects.
        /// </summary>
        Task<List<T>> SearchRowsTypedAsync<T>(int tableId, string searchTerm, string? fieldName = null) where T : class;

        #endregion

        #region Data Processing Operations

        /// <summary>
        /// Searches for rows in a table that contain the specified text in a field.
        /// </summary>
        /// <param name="tableId">The ID of the table to search in.</param>
        /// <param name="searchTerm">The text to search for.</param>
        /// <param name="fieldName">Optional field name to search in. If not specified, uses the first field.</param>
        /// <returns>List of matching rows.</returns>
        Task<List<BaserowRow>> SearchRowsAsync(int tableId, string searchTerm, string? fieldName = null);

        /// <summary>
        /// Performs bulk create operations for multiple rows.
        /// </summary>
        /// <param name="tableId">The ID of the table where rows should be created.</param>
        /// <param name="rows">List of row data to create.</param>
        /// <returns>List of created rows.</returns>
        Task<List<BaserowRow>> CreateRowsBatchAsync(int tableId, List<BaserowRow> rows);

        /// <summary>
        /// Performs bulk update operations for multiple rows.
        /// </summary>
        /// <param name="tableId">The ID of the table containing the rows.</param>
        /// <param name="rows">List of rows with their IDs to update.</param>
        /// <returns>List of updated rows.</returns>
        Task<List<BaserowRow>> UpdateRowsBatchAsync(int tableId, List<BaserowRow> rows);

        /// <summary>
        /// Performs bulk delete operations for multiple rows.
        /// </summary>
        /// <param name="tableId">The ID of the table containing the rows.</param>
        /// <param name="rowIds">List of row IDs to delete.</param>
        /// <returns>True if all deletions were successful.</returns>
        Task<bool> DeleteRowsBatchAsync(int tableId, List<int> rowIds);

        /// <summary>
        /// Exports table data to CSV format string.
        /// </summary>
        /// <param name="tableId">The ID of the table to export.</param>
        /// <param name="maxRows">Maximum number of rows to include (default: all).</param>
        /// <returns>CSV formatted string of the table data.</returns>
        Task<string> ExportTableToCsvAsync(int tableId, int? maxRows = null);

        /// <summary>
        /// Gets table schema information including field types and constraints.
        /// </summary>
        /// <param name="tableId">The ID of the table.</param>
        /// <returns>Table schema with field information and validation rules.</returns>
        Task<(BaserowTable Table, List<BaserowField> Fields)> GetTableSchemaAsync(int tableId);

        #endregion

        #region Enhanced Pagination Operations

        /// <summary>
        /// Gets rows from a table with detailed pagination information.
        /// </summary>
        /// <param name="tableId">The ID of the table.</param>
        /// <param name="options">Optional query parameters for pagination.</param>
        /// <returns>Baserow response with detailed pagination information.</returns>
        Task<BaserowResponse<BaserowRow>?> GetRowsDetailedAsync(int tableId, BaserowQueryOptions? options = null);

        #endregion

        #region File Upload Operations

        /// <summary>
        /// Uploads a file to Baserow from a stream.
        /// </summary>
        /// <param name="fileStream">The stream containing the file data.</param>
        /// <param name="fileName">The name of the file.</param>
        /// <returns>The uploaded file information.</returns>
        Task<BaserowUploadedFile> UploadFileAsync(Stream fileStream, string fileName);

        /// <summary>
        /// Uploads a file to a specific file field in Baserow.
        /// </summary>
        /// <param name="tableId">The ID of the table containing the file field.</param>
        /// <param name="rowId">The ID of the row to add the file to.</param>
        /// <param name="fieldId">The ID of the file field.</param>
        /// <param name="fileStream">The stream containing the file data.</param>
        /// <param name="fileName">The name of the file.</param>
        /// <returns>The updated row with the uploaded file.</returns>
        Task<BaserowRow> UploadFileToRowAsync(int tableId, int rowId, string fieldId, Stream fileStream, string fileName);

        /// <summary>
        /// Creates multiple rows in a single batch operation with strongly-typed objects and file uploads.
        /// </summary>
        /// <typeparam name="T">The type of objects to create.</typeparam>
        /// <param name="tableId">The ID of the table where rows should be created.</param>
        /// <param name="rowsWithFiles">List of rows with optional file uploads.</param>
        /// <returns>List of created objects.</returns>
        Task<List<T>> CreateRowsBatchWithFilesTypedAsync<T>(int tableId, List<RowWithFiles<T>> rowsWithFiles) where T : class;

        #endregion

        #region Comments Operations

        /// <summary>
        /// Lists all comments for a specific row.
        /// </summary>
        /// <param name="tableId">The ID of the table containing the row.</param>
        /// <param name="rowId">The ID of the row.</param>
        /// <param name="page">Defines which page of comments should be returned.</param>
        /// <param name="size">Defines how many comments should be returned per page.</param>
        /// <returns>A paginated list of comments for the specified row.</returns>
        Task<BaserowCommentResponse> GetRowCommentsAsync(int tableId, int rowId, int? page = null, int? size = null);

        /// <summary>
        /// Creates a new comment on a row.
        /// </summary>
        /// <param name="tableId">The ID of the table containing the row.</param>
        /// <param name="rowId">The ID of the row to comment on.</param>
        /// <param name="comment">The comment object with a Comment property.</param>
        /// <returns>The created comment object.</returns>
        Task<BaserowComment> CreateRowCommentAsync(int tableId, int rowId, object comment);

        /// <summary>
        /// Updates an existing comment.
        /// </summary>
        /// <param name="commentId">The ID of the comment to update.</param>
        /// <param name="comment">The comment object with an updated Comment property.</param>
        /// <returns>The updated comment object.</returns>
        Task<BaserowComment> UpdateRowCommentAsync(int commentId, object comment);

        /// <summary>
        /// Deletes a comment.
        /// </summary>
        /// <param name="commentId">The ID of the comment to delete.</param>
        /// <returns>True if the comment was successfully deleted; otherwise, false.</returns>
        Task<bool> DeleteRowCommentAsync(int commentId);

        /// <summary>
        /// Gets a specific comment by its ID.
        /// </summary>
        /// <param name="commentId">The ID of the comment to retrieve.</param>
        /// <returns>The comment object.</returns>
        Task<BaserowComment?> GetRowCommentAsync(int commentId);

        #endregion
    }
}
