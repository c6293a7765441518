/*
 * Holds the token string deserialized from the token endpoint's JSON reply.
 */
namespace Beehive
{
    public class GetSasTokenResponse
    {
        public string SasToken { get; set; }
    }
}
