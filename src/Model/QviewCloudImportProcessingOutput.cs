/*
 * Output container for a cloud import run: messages, ids of processing jobs and the S3 copy
 * progress.
 */
using System;
using System.Collections.Generic;

namespace CloudFileTransferService.Model
{
    public class QviewCloudImportProcessingOutput
    {
        /// <summary>
        /// Creates all three members, so callers can add to them right after construction.
        /// </summary>
        public QviewCloudImportProcessingOutput()
        {
            Messages = new List<String>();
            ProcessingJobIds = new List<long>();
            AwsCopyProgress = new AWSProgress();
        }

        public List<string> Messages { get; set; }
        public List<long> ProcessingJobIds { get; set; }
        public AWSProgress AwsCopyProgress { get; set; }
    }
}   
