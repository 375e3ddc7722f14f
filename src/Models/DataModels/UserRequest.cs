using System.Xml.Serialization;

namespace PayAtTableService.Models.DataModels
{
    /// <summary>
    /// The User item of a Checks request.
    /// </summary>
    public class UserRequest : Data
    {
        [XmlAttribute]
        public SortOrderChecks SortOrder { get; set; } = SortOrderChecks.TableNumber;
    }
}
