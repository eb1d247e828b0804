using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Baserow.Net.Abstractions;
using Baserow.Net.Models;
using Baserow.Net.Models.Attributes;

namespace Baserow.Net.Utils;

/// <summary>
/// The BaserowFieldMapper class is responsible for mapping Baserow data to object-oriented structures
/// and vice versa. It leverages attributes associated with class properties to identify relationships
/// between Baserow fields and object properties, enabling seamless data transformations across these representations.
/// </summary>
public class BaserowFieldMapper : IBaserowFieldMapper
{
    /// <summary>
    /// Logger instance for this service class.
    /// </summary>
    private readonly ILogger<BaserowFieldMapper>? _logger;

    /// <summary>
    /// Initializes a new instance of the BaserowFieldMapper class.
    /// </summary>
    /// <param name="logger">Optional logger instance for logging operations.</param>
    public BaserowFieldMapper(ILogger<BaserowFieldMapper>? logger = null)
    {
        _logger = logger;
        _logger?.LogDebug("BaserowFieldMapper initialized");
    }

    /// <summary>
    /// Maps a list of Baserow rows to objects of type T by analyzing the attributes
    /// applied to the object's properties and associating them with the field data in the rows.
    /// </summary>
    /// <typeparam name="T">The type of object to map to, which must be a reference type with a parameterless constructor and have a class constraint.</typeparam>
    /// <param name="rawData">The Baserow rows containing the data to be mapped.</param>
    /// <param name="fields">The Baserow fields definitions for mapping field names and IDs.</param>
    /// <returns>A list of objects of type T populated with the data from the Baserow rows.</returns>
    public List<T> MapToObjects<T>(List<BaserowRow> rawData, List<BaserowField> fields) where T : class, new()
    {
        _logger?.LogDebug("Mapping {RowCount} rows to objects of type {ObjectType} using {FieldCount} fields", 
            rawData.Count, typeof(T).Name, fields.Count);

        var result = rawData.Select(row => MapToObject<T>(row, fields)).ToList();

        _logger?.LogDebug("Successfully mapped {RowCount} rows to {ObjectType} objects", 
            rawData.Count, typeof(T).Name);

        return result;
    }

    /// <summary>
    /// Maps a Baserow row to an object of type T by analyzing the attributes
    /// applied to the object's properties and associating them with the field data in the row.
    /// </summary>
    /// <typeparam name="T">The type of object to map to, which must be a reference type with a parameterless constructor and have a class constraint.</typeparam>
    /// <param name="rawData">The Baserow row containing the data to be mapped.</param>
    /// <param name="fields">The Baserow fields definitions for mapping field names and IDs.</param>
    /// <returns>An object of type T populated with the data from the Baserow row.</returns>
    public T MapToObject<T>(BaserowRow rawData, List<BaserowField> fields) where T : class, new()
    {
        _logger?.LogDebug("Mapping single row to {ObjectType} using {FieldCount} fields", 
            typeof(T).Name, fields.Count);

        // The field lookup is keyed by the field ID as a string, e.g. "42". ToDictionary throws if
        // two fields share an ID.
        var obj = new T();
        var type = typeof(T);

        // Create a mapping of field IDs to field definitions for quick lookup
        var fieldMapping = fields.ToDictionary(f => f.Id.ToString(), f => f);
        _logger?.LogDebug("Created field mapping dictionary with {MappingCount} entries", fieldMapping.Count);

        // Map each property with BaserowFieldAttribute
        var propertiesToMap = type.GetProperties();
        // Properties without BaserowFieldAttribute are still filled when the row has a key equal
        // to the property name. This comparison uses whatever key matching BaserowRow applies.
        foreach (var prop in propertiesToMap)
        {
            var attribute = prop.GetCustomAttribute<BaserowFieldAttribute>();
            if (attribute != null)
            {
                // A null result here means no key matched, the raw value was null, or conversion
                // failed. All three cases fall through to DefaultValue.
                var mappedValue = GetMappedValue(rawData, fieldMapping, attribute, prop.PropertyType);
                if (mappedValue != null)
                {
                    // SetPropertyValue ignores read-only properties and logs rather than throws
                    // when a value doesn't fit the property type. A bad value leaves the property
                    // at its constructor value.
                    SetPropertyValue(obj, prop, mappedValue);
                }
                else if (attribute.DefaultValue != null)
                {
                    SetPropertyValue(obj, prop, attribute.DefaultValue);
                }
                else
                {
                    _logger?.LogTrace("No value found for property {PropertyName} with field {FieldName} and no default value provided", 
                        prop.Name, attribute.FieldName);
                }
            }
            else
            {
                // Handle properties that aren't for map
                if (rawData.ContainsKey(prop.Name))
                {
                    var propertyValue = rawData.GetValue<object>(prop.Name);
                    var convertedValue = ConvertValue(propertyValue, prop.PropertyType);
                    SetPropertyValue(obj, prop, convertedValue);
                }
            }
        }

        // Set metadata properties if they exist
        SetBaserowMetadata(obj, rawData, type);

        _logger?.LogDebug("Successfully mapped row to {ObjectType}", typeof(T).Name);
        return obj;
    }

    /// <summary>
    /// Converts an object of type T into a Baserow row, enabling mapping between the two representations
    /// for operations like data serialization or database storage.
    /// </summary>
    /// <typeparam name="T">The type of object to map, which must be a reference type.</typeparam>
    /// <param name="obj">The object to be mapped into a Baserow row.</param>
    /// <param name="fields">The Baserow fields definitions for mapping field names and IDs.</param>
    /// <returns>A Baserow row containing the data extracted from the specified object.</returns>
    public BaserowRow MapToRawData<T>(T obj, List<BaserowField> fields) where T : class
    {
        _logger?.LogDebug("Mapping {ObjectType} to raw data using {TotalFieldCount} fields ({WritableFieldCount} writable)", 
            typeof(T).Name, fields.Count, fields.Count(f => !f.ReadOnly));

        var rawData = new BaserowRow();
        var type = typeof(T);

        // Create a mapping of field names to field definitions, excluding read-only fields
        var fieldMapping = fields.Where(f => !f.ReadOnly)
            .ToDictionary(f => f.Name, f => f);
        _logger?.LogDebug("Created writable field mapping with {MappingCount} entries", fieldMapping.Count);

        // Map each property with BaserowFieldAttribute
        var propertiesToMap = type.GetProperties();
        foreach (var prop in propertiesToMap)
        {
            var attribute = prop.GetCustomAttribute<BaserowFieldAttribute>();
            if (attribute != null)
            {
                var fieldName = attribute.FieldName;
                
                // First try to find the field by name
                if (fieldMapping.TryGetValue(fieldName, out var baserowField))
                {
                    var value = prop.GetValue(obj);
                    // Null property values are left out of the row entirely, so no key is sent for
                    // that field.
                    if (value != null)
                    {
                        // Use the field ID as the key for the row
                        rawData.SetValue($"field_{baserowField.Id}", BaserowTypeConverter.ConvertToBaserowValue(value, baserowField.Type));
                    }
                }
                else
                {
                    // Check if the field exists but is read-only
                    var readOnlyField = fields.FirstOrDefault(f => f.Name == fieldName);
                    if (readOnlyField != null && readOnlyField.ReadOnly)
                    {
                        _logger?.LogTrace("Skipping read-only field {FieldName} for property {PropertyName}", fieldName, prop.Name);
                    }
                    else
                    {
                        _logger?.LogWarning("Field {FieldName} not found in writable fields for property {PropertyName}", 
                            fieldName, prop.Name);
                    }
                }
            }
        }

        _logger?.LogDebug("Successfully mapped {ObjectType} to raw data with {FieldCount} fields", 
            typeof(T).Name, rawData.Count);
        
        return rawData;
    }

    /// <summary>
    /// Converts an object of type T into a Baserow row, using both field names and IDs for mapping,
    /// enabling mapping between the two representations for operations like data serialization or database storage.
    /// </summary>
    /// <typeparam name="T">The type of object to map, which must be a reference type.</typeparam>
    /// <param name="obj">The object to be mapped into a Baserow row.</param>
    /// <param name="fields">The Baserow fields definitions for mapping field names and IDs.</param>
    /// <returns>A Baserow row containing the data extracted from the specified object.</returns>
    public BaserowRow MapToRawDataWithFieldIdSupport<T>(T obj, List<BaserowField> fields) where T : class
    {
        _logger?.LogDebug("Mapping {ObjectType} to raw data with FieldId support using {TotalFieldCount} fields ({WritableFieldCount} writable)", 
            typeof(T).Name, fields.Count, fields.Count(f => !f.ReadOnly));

        var rawData = new BaserowRow();
        var type = typeof(T);

        // Create mappings for both field name and field ID, excluding read-only fields
        var writableFields = fields.Where(f => !f.ReadOnly).ToList();
        // Both maps throw on duplicate keys, so a repeated writable name or ID fails the whole
        // call.
        var fieldMappingByName = writableFields.ToDictionary(f => f.Name, f => f);
        var fieldMappingById = writableFields.ToDictionary(f => f.Id, f => f);
        
        _logger?.LogDebug("Created field mappings: {ByNameCount} by name, {ByIdCount} by ID", 
            fieldMappingByName.Count, fieldMappingById.Count);

        // Map each property with BaserowFieldAttribute
        var propertiesToMap = type.GetProperties();
        foreach (var prop in propertiesToMap)
        {
            var attribute = prop.GetCustomAttribute<BaserowFieldAttribute>();
            if (attribute != null)
            {
                BaserowField? baserowField = null;
                
                // First try to find by field ID if specified
                if (attribute.FieldId.HasValue && fieldMappingById.TryGetValue(attribute.FieldId.Value, out var fieldById))
                {
                    baserowField = fieldById;
                }
                // If not found by ID, try by name
                else if (fieldMappingByName.TryGetValue(attribute.FieldName, out var fieldByName))
                {
                    baserowField = fieldByName;
                }

                if (baserowField != null)
                {
                    var value = prop.GetValue(obj);
                    if (value != null)
                    {
                        // Use the "field_{id}" key that the rows of the API carry
                        rawData.SetValue($"field_{baserowField.Id}", BaserowTypeConverter.ConvertToBaserowValue(value, baserowField.Type));
                    }
                }
                else
                {
                    // Check if the field exists but is read-only for better logging
                    var readOnlyField = fields.FirstOrDefault(f => f.Name == attribute.FieldName || 
                        (attribute.FieldId.HasValue && f.Id == attribute.FieldId.Value));
                    
                    if (readOnlyField != null && readOnlyField.ReadOnly)
                    {
                        _logger?.LogTrace("Skipping read-only field {FieldName} (ID: {FieldId}) for property {PropertyName}", 
                            readOnlyField.Name, readOnlyField.Id, prop.Name);
                    }
                    else
                    {
                        _logger?.LogWarning("Field {FieldName} (ID: {FieldId}) not found in writable fields for property {PropertyName}", 
                            attribute.FieldName, attribute.FieldId, prop.Name);
                    }
                }
            }
        }

        _logger?.LogDebug("Successfully mapped {ObjectType} to raw data with FieldId support, {FieldCount} fields", 
            typeof(T).Name, rawData.Count);

        return rawData;
    }

    /// <summary>
    /// Gets the read-only field information for a given type
    /// Helps identify which fields cannot be modified
    /// </summary>
    /// <typeparam name="T">The type to analyze</typeparam>
    /// <param name="fields">The available Baserow fields</param>
    /// <returns>A list of field names that are read-only</returns>
    public List<string> GetReadOnlyFieldsForType<T>(List<BaserowField> fields) where T : class
    {
        var readOnlyFields = new List<string>();
        var type = typeof(T);

        var propertiesToCheck = type.GetProperties();
        foreach (var prop in propertiesToCheck)
        {
            var attribute = prop.GetCustomAttribute<BaserowFieldAttribute>();
            if (attribute != null)
            {
                // Find the corresponding field
                var field = fields.FirstOrDefault(f => f.Name == attribute.FieldName || 
                    (attribute.FieldId.HasValue && f.Id == attribute.FieldId.Value));
                
                if (field != null && field.ReadOnly)
                {
                    // Entries are descriptive text such as "Price -> Price (ID: 7)", not bare
                    // field names.
                    readOnlyFields.Add($"{prop.Name} -> {field.Name} (ID: {field.Id})");
                }
            }
        }

        return readOnlyFields;
    }

    /// <summary>
    /// Maps raw row data from field IDs to field names for better readability
    /// </summary>
    /// <param name="rawData">Raw data with field IDs as keys</param>
    /// <param name="fields">Field definitions to create ID-to-name mapping</param>
    /// <returns>New rows with field names as keys instead of IDs</returns>
    public List<BaserowRow> MapToFieldNames(List<BaserowRow> rawData, List<BaserowField> fields)
    {
        _logger?.LogDebug("Mapping {RowCount} rows to field names using {FieldCount} field definitions", 
            rawData.Count, fields.Count);

        // An empty row list or empty field list gives a fresh empty list, not the input rows.
        if (!rawData.Any() || !fields.Any())
        {
            _logger?.LogDebug("No data or fields provided, returning empty list");
            return new List<BaserowRow>();
        }

        var result = new List<BaserowRow>();
        
        // Create mapping from the row key "field_{id}" to field name
        var fieldIdToNameMapping = fields.ToDictionary(f => $"field_{f.Id}", f => f.Name);
        _logger?.LogTrace("Created field ID to name mapping with {MappingCount} entries", fieldIdToNameMapping.Count);

        foreach (var row in rawData)
        {
            var newRow = new BaserowRow();
            
            foreach (var kvp in row)
            {
                // If the key is a field ID, replace it with the field name
                var fieldName = fieldIdToNameMapping.ContainsKey(kvp.Key) 
                    ? fieldIdToNameMapping[kvp.Key] 
                    : kvp.Key;
                
                // If two keys resolve to the same name, the later one in enumeration order
                // overwrites the earlier.
                newRow[fieldName] = kvp.Value;
            }
            
            result.Add(newRow);
        }
        
        _logger?.LogDebug("Successfully mapped {RowCount} rows to field names", result.Count);
        return result;
    }

    /// <summary>
    /// Maps a single property value to raw data using a lambda expression
    /// Useful for targeted updates of specific fields
    /// </summary>
    /// <typeparam name="T">The type of the object</typeparam>
    /// <param name="obj">The object instance</param>
    /// <param name="propertySelector">Lambda expression selecting the property</param>
    /// <param name="fields">List of field definitions</param>
    /// <returns>BaserowRow containing the mapped property</returns>
    public BaserowRow MapSinglePropertyToRawData<T>(T obj, Expression<Func<T, object>> propertySelector, List<BaserowField> fields) where T : class
    {
        _logger?.LogDebug("Mapping single property of {ObjectType} to raw data using {FieldCount} fields", 
            typeof(T).Name, fields.Count);

        var rawData = new BaserowRow();
        
        // The class constraint doesn't stop a null being passed, so a null object yields an empty
        // row rather than an exception.
        if (obj == null)
        {
            _logger?.LogWarning("Object is null, returning empty raw data");
            return rawData;
        }

        // Extract property information from the lambda expression
        var propertyInfo = GetPropertyInfoFromExpression(propertySelector);
        if (propertyInfo == null)
        {
            _logger?.LogWarning("Could not extract property information from expression");
            return rawData;
        }

        var attribute = propertyInfo.GetCustomAttribute<BaserowFieldAttribute>();
        if (attribute == null)
        {
            _logger?.LogWarning("Property {PropertyName} does not have BaserowFieldAttribute", propertyInfo.Name);
            return rawData;
        }

        // Get the property value
        var propertyValue = propertyInfo.GetValue(obj);
        if (propertyValue == null)
        {
            _logger?.LogTrace("Property {PropertyName} has null value", propertyInfo.Name);
            return rawData;
        }

        // Create field mapping and find the field (excluding read-only fields)
        var writableFields = fields.Where(f => !f.ReadOnly).ToList();
        
        // Try to find by field ID first, then by name
        BaserowField? baserowField = null;
        // The ID is tried first. If it isn't found among writable fields, the name is matched
        // ignoring case.
        if (attribute.FieldId.HasValue)
        {
            baserowField = writableFields.FirstOrDefault(f => f.Id == attribute.FieldId.Value);
        }
        
        if (baserowField == null)
        {
            // Read-only fields were filtered out above, so a read-only target ends here with the
            // same warning as a missing field.
            baserowField = writableFields.FirstOrDefault(f => f.Name.Equals(attribute.FieldName, StringComparison.OrdinalIgnoreCase));
        }
        
        if (baserowField == null)
        {
            _logger?.LogWarning("Field not found for property {PropertyName} with field name {FieldName}", 
                propertyInfo.Name, attribute.FieldName);
            return rawData;
        }

        // Convert and set the value
        var convertedValue = BaserowTypeConverter.ConvertToBaserowValue(propertyValue, baserowField.Type);
        // Only one key is written, in the "field_{id}" form, so the row can serve as a partial
        // update.
        rawData.SetValue($"field_{baserowField.Id}", convertedValue);

        _logger?.LogDebug("Successfully mapped property {PropertyName} to field {FieldName} (ID: {FieldId})", 
            propertyInfo.Name, baserowField.Name, baserowField.Id);

        return rawData;
    }

    /// <summary>
    /// Gets the field ID for a given property using its lambda expression
    /// </summary>
    /// <typeparam name="T">The type of the object</typeparam>
    /// <param name="propertySelector">Lambda expression selecting the property</param>
    /// <returns>The field ID for the property</returns>
    public string GetFieldIdForProperty<T>(Expression<Func<T, object>> propertySelector) where T : class
    {
        _logger?.LogTrace("Getting field ID for property in {ObjectType}", typeof(T).Name);

        var propertyInfo = GetPropertyInfoFromExpression(propertySelector);
        if (propertyInfo == null)
        {
            _logger?.LogWarning("Could not extract property information from expression");
            return string.Empty;
        }

        var attribute = propertyInfo.GetCustomAttribute<BaserowFieldAttribute>();
        if (attribute == null)
        {
            _logger?.LogWarning("Property {PropertyName} does not have BaserowFieldAttribute", propertyInfo.Name);
            return string.Empty;
        }

        if (!attribute.FieldId.HasValue)
        {
            _logger?.LogWarning("Property {PropertyName} has BaserowFieldAttribute but no FieldId", propertyInfo.Name);
            return string.Empty;
        }

        // The result is the "field_{id}" row key, e.g. FieldId 42 gives "field_42". It comes only
        // from the attribute, with no check against table fields. An empty string means no ID
        // could be found.
        var fieldIdKey = $"field_{attribute.FieldId}";
        _logger?.LogTrace("Found field ID {FieldId} for property {PropertyName}", fieldIdKey, propertyInfo.Name);

        return fieldIdKey;
    }

    /// <summary>
    /// Extracts PropertyInfo from a lambda expression
    /// </summary>
    /// <typeparam name="T">The type of the object</typeparam>
    /// <param name="propertyLambda">The lambda expression</param>
    /// <returns>PropertyInfo for the selected property</returns>
    private PropertyInfo? GetPropertyInfoFromExpression<T>(Expression<Func<T, object>> propertyLambda)
    {
        // Value-type properties are boxed to object, so the lambda body arrives wrapped in a
        // Convert UnaryExpression. Reference-type properties arrive as a plain MemberExpression.
        MemberExpression? member = null;

        // Handle lambda expressions that cast value types to object
        if (propertyLambda.Body is UnaryExpression unaryExpression)
        {
            member = unaryExpression.Operand as MemberExpression;
        }
        // Handle direct member access
        else if (propertyLambda.Body is MemberExpression memberExpression)
        {
            member = memberExpression;
        }

        if (member == null)
        {
            return null;
        }

        // For a chained selector such as x => x.A.B, this yields the last member, B. Field members
        // yield null because they are not PropertyInfo.
        return member.Member as PropertyInfo;
    }

    /// <summary>
    /// Gets the mapped value from raw data for a specific property
    /// </summary>
    /// <param name="rawData">The raw Baserow data</param>
    /// <param name="fieldMapping">Dictionary mapping field IDs to field definitions</param>
    /// <param name="attribute">The BaserowFieldAttribute from the property</param>
    /// <param name="targetType">The target property type</param>
    /// <returns>The converted value or null if not found</returns>
    private object? GetMappedValue(BaserowRow rawData, Dictionary<string, BaserowField> fieldMapping, 
        BaserowFieldAttribute attribute, Type targetType)
    {
        try
        {
            BaserowField? baserowField = null;
            string? fieldKey = null;

            // First try to find by field ID if specified
            if (attribute.FieldId.HasValue)
            {
                // Lookup order is: "field_{id}" from the attribute, then the "field_{id}" key of the
                // field matched by name ignoring case, then the raw FieldName as a key. The first
                // key present wins, even if its value is null.
                var fieldIdKey = $"field_{attribute.FieldId.Value}";
                if (rawData.TryGetValue(fieldIdKey, out object? value))
                {
                    // A key that exists but holds null returns null here without trying the later
                    // lookups.
                    return ConvertValue(value, targetType);
                }
            }

            // Then try to find by field name in the mapping
            baserowField = fieldMapping.Values.FirstOrDefault(f => f.Name.Equals(attribute.FieldName, StringComparison.OrdinalIgnoreCase));
            if (baserowField != null)
            {
                fieldKey = $"field_{baserowField.Id}";
                if (rawData.ContainsKey(fieldKey))
                {
                    // This path matches rows keyed "field_{id}", as the API returns them without
                    // user_field_names.
                    return ConvertValue(rawData[fieldKey], targetType);
                }
            }

            // Finally, try direct field name lookup
            if (rawData.ContainsKey(attribute.FieldName))
            {
                return ConvertValue(rawData[attribute.FieldName], targetType);
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error mapping value for field {FieldName} (ID: {FieldId}) to type {TargetType}", 
                attribute.FieldName, attribute.FieldId, targetType.Name);
            // Any exception is swallowed, so the caller treats it like a missing value and may
            // apply DefaultValue.
            return null;
        }
    }

    /// <summary>
    /// Sets a property value on an object with error handling.
    /// </summary>
    /// <param name="obj">The object to set the property on.</param>
    /// <param name="property">The property to set.</param>
    /// <param name="value">The value to set.</param>
    private void SetPropertyValue(object obj, PropertyInfo property, object? value)
    {
        try
        {
            // Null is never assigned, so nullable properties keep their prior value instead of
            // being cleared.
            if (value != null && property.CanWrite)
            {
                property.SetValue(obj, value);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error setting property {PropertyName} with value {Value} of type {ValueType}", 
                property.Name, value, value?.GetType().Name ?? "null");
        }
    }

    /// <summary>
    /// Sets Baserow metadata properties (Id, Order, timestamps) on an object.
    /// </summary>
    /// <param name="obj">The object to set metadata on.</param>
    /// <param name="rawData">The raw Baserow data containing metadata.</param>
    /// <param name="type">The type of the object.</param>
    private void SetBaserowMetadata(object obj, BaserowRow rawData, Type type)
    {
        // Map common Baserow metadata properties
        var idProp = type.GetProperty("Id") ?? type.GetProperty("BaserowId");
        // "Id" takes precedence over "BaserowId". The row key "id" is lowercase, and later pairs
        // follow the same pattern.
        if (idProp != null && rawData.ContainsKey("id"))
        {
            var idValue = ConvertValue(rawData["id"], idProp.PropertyType);
            SetPropertyValue(obj, idProp, idValue);
        }

        var orderProp = type.GetProperty("Order") ?? type.GetProperty("BaserowOrder");
        if (orderProp != null && rawData.ContainsKey("order"))
        {
            var orderValue = ConvertValue(rawData["order"], orderProp.PropertyType);
            SetPropertyValue(obj, orderProp, orderValue);
        }

        var createdProp = type.GetProperty("CreatedOn") ?? type.GetProperty("Created");
        if (createdProp != null && rawData.ContainsKey("created_on"))
        {
            var createdValue = ConvertValue(rawData["created_on"], createdProp.PropertyType);
            SetPropertyValue(obj, createdProp, createdValue);
        }

        var updatedProp = type.GetProperty("UpdatedOn") ?? type.GetProperty("Updated");
        if (updatedProp != null && rawData.ContainsKey("updated_on"))
        {
            var updatedValue = ConvertValue(rawData["updated_on"], updatedProp.PropertyType);
            SetPropertyValue(obj, updatedProp, updatedValue);
        }
    }

    /// <summary>
    /// Converts a raw value from Baserow to the target property type.
    /// </summary>
    /// <param name="value">The raw value to convert.</param>
    /// <param name="targetType">The target property type.</param>
    /// <returns>The converted value.</returns>
    private object? ConvertValue(object? value, Type targetType)
    {
        if (value == null)
            return null;

        try
        {
            // Handle nullable types
            var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            // If the value is already of the target type, return it as-is
            if (value.GetType() == underlyingType)
            {
                return value;
            }

            // Handle JsonElement values from BaserowRow
            if (value is JsonElement jsonElement)
            {
                // JsonElement is checked before strings and numbers because values deserialized
                // from JSON commonly arrive in this form.
                return ConvertJsonElement(jsonElement, underlyingType);
            }

            // Handle string values with type conversion
            if (value is string stringValue)
            {
                return ConvertStringValue(stringValue, underlyingType);
            }

            // Handle numeric conversions
            if (IsNumericType(underlyingType))
            {
                // Convert.ChangeType throws for out-of-range values, e.g. 300 to byte. The catch
                // turns that into null.
                return Convert.ChangeType(value, underlyingType);
            }

            // Handle boolean conversions
            if (underlyingType == typeof(bool))
            {
                return Convert.ToBoolean(value);
            }

            // Handle DateTime conversions
            if (underlyingType == typeof(DateTime) && DateTime.TryParse(value.ToString(), out var dateTime))
            {
                return dateTime;
            }

            // For complex types or when no conversion is possible, try Convert.ChangeType
            return Convert.ChangeType(value, underlyingType);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error converting value {Value} of type {ValueType} to target type {TargetType}", 
                value, value?.GetType().Name ?? "null", targetType.Name);
            return null;
        }
    }

    /// <summary>
    /// Converts a JsonElement to the target type using Baserow type converter.
    /// </summary>
    /// <param name="jsonElement">The JsonElement to convert.</param>
    /// <param name="targetType">The target type.</param>
    /// <returns>The converted value.</returns>
    private object? ConvertJsonElement(JsonElement jsonElement, Type targetType)
    {
        try
        {
            // Handle Baserow reference types
            if (targetType == typeof(Models.References.SelectOption))
            {
                // The reference-type checks use exact type equality. Subclasses or other
                // collection types such as IList<SelectOption> fall through to the generic
                // handling below.
                return BaserowTypeConverter.ConvertToSelectOption(jsonElement);
            }
            
            if (targetType == typeof(List<Models.References.SelectOption>))
            {
                return BaserowTypeConverter.ConvertToSelectOptionList(jsonElement);
            }
            
            if (targetType == typeof(Models.References.FileReference))
            {
                return BaserowTypeConverter.ConvertToFileReference(jsonElement);
            }
            
            if (targetType == typeof(List<Models.References.FileReference>))
            {
                return BaserowTypeConverter.ConvertToFileReferenceList(jsonElement);
            }
            
            if (targetType == typeof(Models.References.LinkRow))
            {
                return BaserowTypeConverter.ConvertToLinkRow(jsonElement);
            }
            
            if (targetType == typeof(List<Models.References.LinkRow>))
            {
                return BaserowTypeConverter.ConvertToLinkRowList(jsonElement);
            }
            
            if (targetType == typeof(Models.References.CollaboratorReference))
            {
                return BaserowTypeConverter.ConvertToCollaboratorReference(jsonElement);
            }
            
            if (targetType == typeof(List<Models.References.CollaboratorReference>))
            {
                return BaserowTypeConverter.ConvertToCollaboratorReferenceList(jsonElement);
            }
            
            // Handle single select and multi-select fields based on Baserow structure
            if (jsonElement.ValueKind == JsonValueKind.Object && jsonElement.TryGetProperty("value", out var valueProperty))
            {
                // Single select field: {"id": 1, "value": "Option Name", "color": "blue"}
                // Extract just the value string and convert it
                var stringValue = valueProperty.GetString();
                // Only a string "value" is handled. GetString throws for a number or object there,
                // and the catch returns null.
                return ConvertStringValue(stringValue ?? "", targetType);
            }
            
            if (jsonElement.ValueKind == JsonValueKind.Array)
            {
                // Multi-select field: [{"id": 1, "value": "Option1"}, {"id": 2, "value": "Option2"}]
                // Convert to comma-separated string for single string target type
                if (targetType == typeof(string))
                {
                    // Multi-select arrays flatten to text for string targets, to a list for
                    // List<string>, and to an array for string[].
                    return BaserowTypeConverter.ConvertToCommaSeparatedString(jsonElement);
                }
                
                // Convert to List<string> for list target type
                if (targetType == typeof(List<string>))
                {
                    return BaserowTypeConverter.ConvertToStringList(jsonElement);
                }
                
                // Convert to string[] for array target type
                if (targetType == typeof(string[]))
                {
                    return BaserowTypeConverter.ConvertToStringList(jsonElement).ToArray();
                }
                
                // For other target types, create a new instance
                return Activator.CreateInstance(targetType);
            }
            
            // True and False are returned as bool regardless of targetType. A non-bool target then
            // fails at SetValue and is logged there.
            return jsonElement.ValueKind switch
            {
                JsonValueKind.String => ConvertStringValue(jsonElement.GetString() ?? "", targetType),
                JsonValueKind.Number => ConvertNumericValue(jsonElement, targetType),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => jsonElement.ToString()
            };
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error converting JsonElement of kind {JsonKind} to target type {TargetType}", 
                jsonElement.ValueKind, targetType.Name);
            return null;
        }
    }

    /// <summary>
    /// Converts a JsonElement number to the appropriate numeric type.
    /// </summary>
    /// <param name="jsonElement">The JsonElement containing a number.</param>
    /// <param name="targetType">The target numeric type.</param>
    /// <returns>The converted numeric value.</returns>
    private object ConvertNumericValue(JsonElement jsonElement, Type targetType)
    {
        // The GetInt32 and GetInt64 calls throw on fractional or out-of-range numbers, e.g. 2.5 or
        // 3000000000 to int. ConvertJsonElement catches that and returns null.
        object result = targetType switch
        {
            Type t when t == typeof(int) => jsonElement.GetInt32(),
            Type t when t == typeof(long) => jsonElement.GetInt64(),
            Type t when t == typeof(double) => jsonElement.GetDouble(),
            Type t when t == typeof(decimal) => jsonElement.GetDecimal(),
            Type t when t == typeof(float) => jsonElement.GetSingle(),
            _ => Convert.ChangeType(jsonElement.GetDouble(), targetType, CultureInfo.InvariantCulture) // Other numeric types and string
        };

        return result;
    }

    /// <summary>
    /// Converts a string value to the target type.
    /// </summary>
    /// <param name="stringValue">The string value to convert.</param>
    /// <param name="targetType">The target type.</param>
    /// <returns>The converted value.</returns>
    private object? ConvertStringValue(string stringValue, Type targetType)
    {
        // Empty text counts as no value, so an attribute DefaultValue can still apply.
        if (string.IsNullOrEmpty(stringValue))
            return null;

        try
        {
            // Handle primitive types
            if (targetType == typeof(string))
            {
                return stringValue;
            }

            // If DateTime parsing fails, execution falls through and the raw string is returned,
            // which later fails to assign to a DateTime property.
            if (targetType == typeof(DateTime) && DateTime.TryParse(stringValue, out var dateTime))
            {
                return dateTime;
            }

            // Handle numeric types
            if (IsNumericType(targetType))
            {
                // Text is parsed as double with invariant culture and NumberStyles.Any, so "1,234"
                // reads as 1234. ChangeType then rounds to the nearest even integer for integral
                // targets: "2.5" gives 2 and "3.5" gives 4.
                if (double.TryParse(stringValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var numericValue))
                {
                    // Going through double can lose precision for decimal and for long values
                    // above 2^53.
                    return Convert.ChangeType(numericValue, targetType);
                }
            }

            // Handle boolean types
            if (targetType == typeof(bool))
            {
                if (bool.TryParse(stringValue, out var boolValue))
                {
                    return boolValue;
                }
                // Handle common boolean representations
                if (stringValue == "1") return true;
                if (stringValue == "0") return false;
            }

            // For unknown types, try to return as string
            return stringValue;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error converting string value '{StringValue}' to target type {TargetType}", 
                stringValue, targetType.Name);
            return null;
        }
    }

    /// <summary>
    /// Determines if a type is a numeric type.
    /// </summary>
    /// <param name="type">The type to check.</param>
    /// <returns>True if the type is numeric, false otherwise.</returns>
    private bool IsNumericType(Type type)
    {
        // Only these built-in types count as numeric. Nullable wrappers must be unwrapped by the
        // caller, as ConvertValue does.
        return type == typeof(int) || type == typeof(long) || 
               type == typeof(double) || type == typeof(decimal) || 
               type == typeof(float) || type == typeof(short) || 
               type == typeof(byte) || type == typeof(uint) || 
               type == typeof(ulong) || type == typeof(ushort) || 
               type == typeof(sbyte);
    }
}
