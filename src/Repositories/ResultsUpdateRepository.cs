/*
 * Reports jobs as failed to the remote service by posting job ids to its FailInProgressAwsJobs
 * endpoint, using the URL and key held in the shared JobsInProgressState. Three paths make the
 * same post. On stop it sends the live jobs, on startup it sends the orphaned jobs, and on each
 * Progress event raised by the state it sends the orphaned jobs if there are any. After a
 * successful post the matching set is flushed from the state. On a non-success status an exception
 * is thrown and nothing is flushed, so the jobs stay recorded.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CloudFileTransferService.State;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CloudFileTransferService.Repositories
{
    public class ResultsUpdateRepository : IResultsUpdateRepository
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<ResultsUpdateRepository> _logger;
        private JobsInProgressState _jobsInProgressState;

        public ResultsUpdateRepository(IHttpClientFactory httpClientFactory, ILogger<ResultsUpdateRepository> logger, JobsInProgressState jobsInProgressState)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _jobsInProgressState = jobsInProgressState;
            // Subscribed in the constructor, so CleanUpOrphanedJobs runs on each Progress event
            // the shared state raises while this subscription is held.
            _jobsInProgressState.Progress += CleanUpOrphanedJobs;
        }

        public async Task CleanUpInterruptedJobsOnStop()
        {
            var httpClient = GetHttpClient(_jobsInProgressState.EnterpriseApiKey);
            // Each call gets a fresh client from the factory, so Timeout can still be set here;
            // two minutes bounds each post.
            httpClient.Timeout = TimeSpan.FromMinutes(2);
            // The endpoint name is appended by plain string concatenation, so the stored URL must
            // already end with a path separator.
            var response = await httpClient.PostAsJsonAsync(_jobsInProgressState.FTKCurl + "FailInProgressAwsJobs", _jobsInProgressState.JobsInProgress);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("Update Service Interuption failed !!!!");
            }
            _jobsInProgressState.FlushLiveJobs();
        }

        public async Task CleanUpInterruptedJobsOnStartup()
        {
            var httpClient = GetHttpClient(_jobsInProgressState.EnterpriseApiKey);
            httpClient.Timeout = TimeSpan.FromMinutes(2);
            var orphanedJobs = _jobsInProgressState.LoadOrphanedJobs();
            var response = await httpClient.PostAsJsonAsync(_jobsInProgressState.FTKCurl + "FailInProgressAwsJobs", orphanedJobs);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("Cleaninng up orphaned jobs on startup failed !!!!");
            }
            _jobsInProgressState.FlushOrphanedJobs();
        }

        public async Task CleanUpOrphanedJobs()
        {
            var orphanedJobs = _jobsInProgressState.LoadOrphanedJobs();
            // Skips the network call when there is nothing to report, whether the result is null
            // or empty.
            if (orphanedJobs != null && orphanedJobs.Count > 0)
            {
                var httpClient = GetHttpClient(_jobsInProgressState.EnterpriseApiKey);
                httpClient.Timeout = TimeSpan.FromMinutes(2);
                var response = await httpClient.PostAsJsonAsync(_jobsInProgressState.FTKCurl + "FailInProgressAwsJobs", orphanedJobs);
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("Cleaninng up orphaned jobs on startup failed !!!!");
                }
                _logger.LogInformation("Failing the jobs in FTKC : " + JsonConvert.SerializeObject(orphanedJobs));
                _jobsInProgressState.FlushOrphanedJobs();
            }
        }

        private HttpClient GetHttpClient(string enterpriseApiKey)
        {
            var httpClient = _httpClientFactory.CreateClient();
            // Cleared first so no header from earlier use remains; the key header is then added
            // without header validation.
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("EnterpriseApiKey", enterpriseApiKey);
            return httpClient;
        }
    }
}
