/*
 * Holds one site's stored approval: address, state, period, approval time in UTC, and the base64
 * certificate, which the Certificate setter decodes into bytes and an X509Certificate2.
 * IsValidEntry decides, from the state, the approval time and optionally the certificate's dates,
 * whether the approval still holds.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace BelvoVik.Tac.ClientServices.Core.Validation
{
    internal class SiteEntry
    {
        #region Members

        private string _address;
        private DateTime _approveDateUtc;
        private int _approvePeriod;
        private SiteApproveState _approveState;
        private string _certificate;
        private DateTime _certificateRecheck;
        private string _guid;
        private byte[] _certificateBytes;
        private X509Certificate2 _certificateObj;
        #endregion

        #region Properties

        public X509Certificate2 CertificateObj
        {
            get { return _certificateObj; }
        }

        public string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        public DateTime CertificateRecheck
        {
            get { return _certificateRecheck; }
            set { _certificateRecheck = value; }
        }
        
        public string Certificate
        {
            get { return _certificate; }
            // Decoding happens on assignment, so invalid base64 or certificate data throws here;
            // LoadSitesInternal relies on that to skip the site.
            set
            {
                _certificate = value;
                if (!String.IsNullOrEmpty(_certificate))
                {
                    _certificateBytes = Convert.FromBase64String(_certificate);
                    if (_certificateBytes != null && _certificateBytes.Length > 0)
                        _certificateObj = new X509Certificate2(_certificateBytes);
                }
            }
        }

        public byte[] CertificateBytes
        {
            get { return _certificateBytes; }
        }
        
        public SiteApproveState ApproveState
        {
            get { return _approveState; }
            set { _approveState = value; }
        }

        public DateTime ApproveDateUtc
        {
            get { return _approveDateUtc; }
            set { _approveDateUtc = value; }
        }

        /// <summary>
        /// Local-time view of ApproveDateUtc; IsValidEntry compares against it and SaveSites writes
        /// it to the file.
        /// </summary>
        public DateTime ApproveDate
        {
            get { return ApproveDateUtc.ToLocalTime(); }
        }

        public int ApprovePeriod
        {
            get { return _approvePeriod; }
            set { _approvePeriod = value; }
        }
        
        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }
        #endregion
        public bool IsValidEntry()
        {
            return IsValidEntry(true);
        }
        public bool IsValidEntry(bool validateCertificate)
        {
            // Only the three approved states can pass. ApprovedToday holds while the local date
            // equals the approval's local date. ApprovedPeriod holds for ApprovePeriod days after
            // the approval time, so an approval at 10:00 with period 3 lasts until 10:00 three
            // days later, inclusive.
            if (_approveState == SiteApproveState.ApprovedAlways ||
                (_approveState == SiteApproveState.ApprovedToday &&
                DateTime.Now.Date == ApproveDate.Date) ||
                (_approveState == SiteApproveState.ApprovedPeriod &&
                DateTime.Now <= ApproveDate.AddDays(ApprovePeriod)))
            {
                // Even a valid approval fails without decoded certificate data; passing
                // validateCertificate as false skips only the date check.
                if (CertificateBytes != null && CertificateBytes.Length > 0 && CertificateObj != null)
                {
                    if(!validateCertificate || IsValidCertificate(CertificateObj))
                        return true;
                }
            }
            return false;
        }
        private static bool IsValidCertificate(X509Certificate2 certificate)
        {
            DateTime now = DateTime.Now;
            // Checks only the certificate's validity window against the current time, not its
            // chain.
            if(certificate.NotBefore <= DateTime.Now && now <= certificate.NotAfter)
                return true;
            return false;
        }
    }
}
