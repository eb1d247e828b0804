using System.Linq.Expressions;
using Baserow.Net.Models;

namespace Baserow.Net.Abstractions
{
    /// <summary>
    /// Represents a mapper that handles the conversion between Baserow raw data format and strongly-typed POCO objects
    /// </summary>
    public interface IBaserowFieldMapper
    {
        /// <summary>
        /// Maps a list of raw Baserow data to strongly-typed POCO objects based on field configurations
        /// </summary>
        /// <typeparam name="T">The type to map to, must be a class with BaserowFieldAttribute on properties</typeparam>
        /// <param name="rawData">List of BaserowRow objects containing raw field data</param>
        /// <param name="fields">List of BaserowField metadata containing field IDs and names</param>
        /// <returns>List of strongly-typed objects with properly mapped properties</returns>
        List<T> MapToObjects<T>(List<BaserowRow> rawData, List<BaserowField> fields) where T : class, new();

        /// <summary>
        /// Maps a single BaserowRow to a strongly-typed POCO object
        /// </summary>
        /// <typeparam name="T">The type to map to, must be a class with BaserowFieldAttribute on properties</typeparam>
        /// <param name="rawData">The BaserowRow object containing raw field data</param>
        /// <param name="fields">List of BaserowField metadata containing field IDs and names</param>
        /// <returns>A strongly-typed object with properly mapped properties</returns>
        T MapToObject<T>(BaserowRow rawData, List<BaserowField> fields) where T : class, new();

        /// <summary>
        /// Maps a strongly-typed POCO object to raw Baserow format
        /// </summary>
        /// <typeparam name="T">The type to map from, must be a class with BaserowFieldAttribute on properties</typeparam>
        /// <param name="obj">The object to convert to raw format</param>
        /// <param name="fields">List of BaserowField metadata containing field IDs and names</param>
        /// <returns>A BaserowRow object with raw field data</returns>
        BaserowRow MapToRawData<T>(T obj, List<BaserowField> fields) where T : class;

        /// <summary>
        /// Maps a list of BaserowRow objects to use field names instead of field IDs
        /// </summary>
        /// <param name="rawData">List of BaserowRow objects containing data with field IDs</param>
        /// <param name="fields">List of BaserowField metadata containing field IDs and names</param>
        /// <returns>List of BaserowRow objects with field names as keys instead of field IDs</returns>
        List<BaserowRow> MapToFieldNames(List<BaserowRow> rawData, List<BaserowField> fields);

        /// <summary>
        /// Maps a single strongly-typed property to field ID-based raw data format (field_{id})
        /// </summary>
        /// <typeparam name="T">The type containing the property</typeparam>
        /// <param name="obj">The object instance</param>
        /// <param name="propertySelector">Lambda expression selecting the property to map</param>
        /// <param name="fields">List of BaserowField metadata containing field IDs and names</param>
        /// <returns>A BaserowRow with only the mapped property using field_{id} format</returns>
        BaserowRow MapSinglePropertyToRawData<T>(T obj, Expression<Func<T, object>> propertySelector, List<BaserowField> fields) where T : class;

        /// <summary>
        /// Gets the Baserow field ID for a given property using the BaserowFieldAttribute
        /// </summary>
        /// <typeparam name="T">The type containing the property</typeparam>
        /// <param name="propertySelector">Lambda expression selecting the property</param>
        /// <returns>The field ID (e.g., "field_123")</returns>
        string GetFieldIdForProperty<T>(Expression<Func<T, object>> propertySelector) where T : class;
    }
}
