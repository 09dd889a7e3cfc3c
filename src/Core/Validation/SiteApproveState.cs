/*
 * Approval states a site can hold; discovered sites are stored as ApprovedAlways.
 */
namespace BelvoVik.Tac.ClientServices.Core.Validation
{
    internal enum SiteApproveState
    {
        None,
        Blocked,
        BlockedPermanently,
        ApprovedPeriod,
        ApprovedToday,
        ApprovedAlways,
        NotApproved,
    }
}
