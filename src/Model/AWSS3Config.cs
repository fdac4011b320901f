/*
 * Holds the S3 connection settings for a user.
 */
using System;

namespace CloudFileTransferService.Model
{
    public class AWSS3Config
    {
        public string ClientKey { get; set; }
        public string ClientSecret { get; set; }
        public string Region { get; set; }
        public bool IsPrivateCloud { get; set; }
        public bool ForcePathStyle { get; set; }
        public bool IsDeleted { get; set; }
        public long UserId { get; set; }
        public Guid? RegionGuid { get; set; }
        /// <summary>
        /// Returns true only when key, secret and region are all non-empty. The flags, UserId and
        /// RegionGuid are not checked, so a config with Region "" fails.
        /// </summary>
        public bool Validate()
        {
            var isvalid = !string.IsNullOrEmpty(ClientKey) && !string.IsNullOrEmpty(ClientSecret) && !string.IsNullOrEmpty(Region);

            return isvalid;
        }
    }
}
