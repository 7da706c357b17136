/*
 * Install takes offer install data and a wizard configuration and returns a string. Two
 * dictionaries keyed by string expose async results and integer completion values.
 */
using System.Collections.Generic;
using Shared.DataContracts.OfferServiceBLL.Models;
using OfferServiceBLL.WizardFramework;
using System;

namespace OfferServiceBLL.Service
{
	public interface IOfferInstallationService
    {
        string Install(List<OfferInstallData> offersInstallData, WizardConfig wizardConfig);
        Dictionary<string, IAsyncResult> GetOfferTasks { get; }
        Dictionary<string, int> WaitForCompletion { get; } 
}
}
