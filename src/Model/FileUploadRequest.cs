/*
 * Body of both start endpoints; the key and URL may arrive base64-encoded and are decoded in
 * place.
 */
namespace CloudFileTransferService.Model
{
    public class FileUploadRequest
    {
        public long JobId { get; set; }
        public string EnterpriseApiKey { get; set; }
        public string FTKCUrl { get; set; }
        public int PartSizeForAwsUploadandDownLoad { get; set; }
    }
}
