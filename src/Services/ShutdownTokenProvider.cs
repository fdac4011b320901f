/*
 * Wraps one CancellationTokenSource: every holder of this instance reads the same Token, and
 * Cancel signals all of them at once.
 */
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Resources;
using System.Threading;

namespace CloudFileTransferService.Services
{
    public class ShutdownTokenProvider
    {
        private readonly CancellationTokenSource _cts = new();

        public CancellationToken Token => _cts.Token;

        public void Cancel()
        {
            _cts.Cancel();
        }

       
    }

   

    
}
