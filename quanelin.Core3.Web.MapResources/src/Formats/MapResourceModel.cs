/*
 * Declares a validation contract and the field and geometry type enumerations, whose member names
 * follow the esriFieldType and esriGeometry naming.
 */
namespace quanelin.Core3.Web.MapResources.Formats
{
    public interface EsriValidate
    {
        bool Validate();
    }
    
    #region ENUMS
    public enum FieldType
    { 
        esriFieldTypeDouble,
        esriFieldTypeGeometry,
        esriFieldTypeInteger,
        esriFieldTypeString,
        esriFieldTypeOID,
        esriFieldTypeSmallInteger,
        esriFieldTypeDate
    }

    public enum GeometryType{		
        esriGeometryPoint,			
        esriGeometryPolygon,       
        esriGeometryPolyline 
    }
    #endregion

}
