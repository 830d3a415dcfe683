// Stand-in for the Windows enrollment client (EnterpriseDeviceManagement.Enrollment), which talks to an
// MDM server; with only what MDMHelper calls. Discovery derives the policy and enrollment endpoints
// from the server URI it is given, finds none for an empty one and ends with Error for one that is not
// an http or https URI; enrollment answers an error text when the user or the enrollment id is
// missing, and an empty one otherwise.
using System;
using Windows.Foundation;

namespace EnterpriseDeviceManagement.Enrollment
{
    public enum ReflectedMDMAuthPolicy
    {
        OnPremise = 0,
        Federated = 1,
        Certificate = 2,
    }

    public sealed class DiscoverEndpointsResults
    {
        public string PolicyServiceFullURL { get; set; } = "";
        public string EnrollmentServiceFullURL { get; set; } = "";
        public uint EnrollmentFlags { get; set; }
    }

    public sealed class ReflectedEnrollmentResult
    {
        public string EnrollmentErrorString { get; set; } = "";
    }

    public sealed class ReflectedEnroller
    {
        public IAsyncOperation<DiscoverEndpointsResults> DiscoverEndpointsAsync(string serverUri, string upn, bool allowRedirect)
        {
            return new AsyncOperation<DiscoverEndpointsResults>(() =>
            {
                var results = new DiscoverEndpointsResults();
                if (Uri.TryCreate(serverUri, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                {
                    var server = uri.GetLeftPart(UriPartial.Authority);
                    results.PolicyServiceFullURL = server + "/EnrollmentServer/Policy.svc";
                    results.EnrollmentServiceFullURL = server + "/EnrollmentServer/Enrollment.svc";
                }
                else if (!string.IsNullOrEmpty(serverUri))
                    throw new UriFormatException("The server URI is not an http or https URI.");
                return results;
            });
        }

        public IAsyncOperation<ReflectedEnrollmentResult> EnrollAsync(string upn, string serverUri, string enrollId,
            ReflectedMDMAuthPolicy authPolicy, string secret, string policyServiceUrl, string enrollmentServiceUrl,
            string sid, uint enrollmentFlags, string certificateThumbprint)
        {
            return new AsyncOperation<ReflectedEnrollmentResult>(() =>
            {
                var result = new ReflectedEnrollmentResult();
                if (string.IsNullOrEmpty(upn)) result.EnrollmentErrorString = "The user principal name is missing.";
                else if (string.IsNullOrEmpty(enrollId)) result.EnrollmentErrorString = "The enrollment id is missing.";
                return result;
            });
        }
    }
}
