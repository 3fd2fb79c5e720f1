/*
 * Exposes smart card reader data to the collector framework. The collection method asks the
 * retriever for every reader found, then returns all of them or only those whose item id equals
 * the requested one. A null result from the retriever becomes an empty list, and a specific id
 * with no match is an error.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Torritix.TechHub.Plugins
{
    [DtpPlugin(Id, Name, Description)]
    public class SmartCardReaderPlugin : BaseCollectorPlugin
    {
        private const string Id = "{8770d179-a652-49b1-bed3-b2a215bb81fe}";
        private const string Name = "SmartCard Reader Collector Plugin";
        private const string LogId = "SmartCardReader";
        private const string Description = "Collect the information of SmartCard Reader";

        private readonly ISmartCardReaderRetriever _retriever;
        /// <summary>
        /// Shared log text: the retriever and the native wrapper pass this same message to their
        /// error logs, so it is internal rather than private.
        /// </summary>
        internal const string ErrorMessage = "Failure during the collection of SmartCard Reader Data.";

        public SmartCardReaderPlugin(IAgent agent) : base(LogId)
        {
            _retriever = new SmartCardReaderRetriever(_log);
        }

        [CollectionMethod]
        private List<CollectionDatatypeItem<SmartCardReaderData>> CollectSmartCardReaderData(ItemId itemId, CancellationToken cancellationToken)
        {
            List<SmartCardReaderDataEx> smartCardReaderData = _retriever.GetAllSmartCardReaderData();

            // Null comes back when no reader device is enumerated, the smart card context cannot
            // be opened, or listing readers fails; each of these gives an empty result, even when
            // a specific item id was asked for.
            if (smartCardReaderData == null)
            {
                return new List<CollectionDatatypeItem<SmartCardReaderData>>();
            }

            if (itemId.IsAll)
            {
                return smartCardReaderData.Select(scReaderData => new CollectionDatatypeItem<SmartCardReaderData>(scReaderData.Data, scReaderData.ItemId, scReaderData.CollectionTime)).ToList();
            }

            // itemId validation.
            var matchingEntries = smartCardReaderData.Where(scReaderData => scReaderData.ItemId == itemId);
            var scReaderDataResult = matchingEntries.Select(scReaderData =>
              new CollectionDatatypeItem<SmartCardReaderData>(scReaderData.Data, scReaderData.ItemId, scReaderData.CollectionTime)).ToList();

            if (!scReaderDataResult.Any())
            {
                // Unlike the empty result when no readers exist at all, readers that are present
                // but carry no matching id make the request fail. For example, asking for
                // "SmartCard_X" when only "SmartCard_Y" was collected throws here.
                throw new ArgumentOutOfRangeException(nameof(itemId), $"This itemId {itemId} does not exist");
            }

            return scReaderDataResult;
        }
    }
}
