using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace CloudFileTransferService.State
{
    /// <summary>
    /// The ids of the jobs in progress, with the job server's url and key of the latest request.
    /// The ids are kept in a small JSON file too, so that the jobs of a process that died are still
    /// there at the next start: the ids in the file that no live job holds are the orphaned jobs.
    /// </summary>
    public class JobsInProgressState
    {
        private readonly HashSet<long> _liveJobs = new();
        private readonly string _stateFilePath;

        public JobsInProgressState(IConfiguration configuration)
        {
            _stateFilePath = Path.Combine(AppContext.BaseDirectory,
                configuration.GetValue<string>("AppSettings:JobsInProgressStateFile", "JobsInProgress.json")!);
        }

        public string FTKCurl { get; set; } = "";
        public string EnterpriseApiKey { get; set; } = "";

        /// <summary>
        /// A copy of the live ids, taken when read.
        /// </summary>
        public List<long> JobsInProgress
        {
            get { lock (_liveJobs) return _liveJobs.ToList(); }
        }

        public event Func<Task>? Progress;

        public void AddJob(long jobId)
        {
            lock (_liveJobs)
            {
                _liveJobs.Add(jobId);
                var ids = ReadStateFile();
                ids.Add(jobId);
                WriteStateFile(ids);
            }
        }

        public void RemoveJob(long jobId)
        {
            lock (_liveJobs)
            {
                _liveJobs.Remove(jobId);
                var ids = ReadStateFile();
                ids.Remove(jobId);
                WriteStateFile(ids);
            }
        }

        public List<long> LoadOrphanedJobs()
        {
            lock (_liveJobs)
            {
                return ReadStateFile().Except(_liveJobs).ToList();
            }
        }

        public void FlushOrphanedJobs()
        {
            lock (_liveJobs)
            {
                WriteStateFile(_liveJobs);
            }
        }

        public void FlushLiveJobs()
        {
            lock (_liveJobs)
            {
                var ids = ReadStateFile();
                ids.ExceptWith(_liveJobs);
                _liveJobs.Clear();
                WriteStateFile(ids);
            }
        }

        public async Task OnProgressAsync()
        {
            foreach (Func<Task> handler in Progress?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                await handler();
            }
        }

        private HashSet<long> ReadStateFile()
        {
            return File.Exists(_stateFilePath)
                ? JsonConvert.DeserializeObject<HashSet<long>>(File.ReadAllText(_stateFilePath)) ?? new()
                : new();
        }

        private void WriteStateFile(IEnumerable<long> ids)
        {
            File.WriteAllText(_stateFilePath, JsonConvert.SerializeObject(ids));
        }
    }
}
