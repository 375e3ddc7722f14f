using PayAtTableApi;
using PayAtTableApi.Models.DataModels;

namespace PayAtTableService.Models.DataModels
{
    /// <summary>
    /// Values must stay 1, 2, 3 to match the enum of the same name in PayAtTableApi.
    /// </summary>
    public enum SortOrderChecks { TableNumber = 1, CheckName = 2, CheckNumber = 3 }        // Finns dubbletter i vart xxxServer/PayAtTableApi pga överföringsorsaker
}
