/*
 * Hands out WebClient instances preset with one base address, the process's default credentials
 * and a JSON Accept header.
 */
using System;
using System.Net;

namespace Alvotra.FirmwareManager.Core.Reporting
{
    public class WebClientFactory
    {
        private readonly String _baseAddress;

        public WebClientFactory(String baseAddress)
        {
            _baseAddress = baseAddress ?? throw new ArgumentNullException(nameof(baseAddress));
        }

        public WebClient Create()
        {
            // Each call returns a new client that the caller owns and must dispose; relative
            // request URIs resolve against BaseAddress.
            var client = new WebClient
            {
                BaseAddress = _baseAddress,
                UseDefaultCredentials = true
            };

            client.Headers.Add("Accept", "application/json");

            return client;
        }
    }
}
