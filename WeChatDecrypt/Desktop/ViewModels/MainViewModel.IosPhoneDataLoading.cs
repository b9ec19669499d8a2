/*
 * Loads the records of whichever iOS phone-data domain is currently selected from an offline data
 * store and turns each record into a card in the matching bound collection. It then selects the
 * first card and, unless suppressed, writes a localized count summary to the status text. Every
 * call creates a new cancellation source, cancels the previous load's source and takes a fresh
 * number from a shared version counter. After each awaited fetch, IsLoadStillCurrent decides from
 * account, store, generation, version and token whether the results are applied, so a load that
 * finishes late can be dropped instead of overwriting newer data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// The account, data store and generation are passed on to IsLoadStillCurrent after the
        /// fetch; the photos branch also uses the account to resolve a backup root. With
        /// suppressStatus set, the collections are still replaced but IosPhoneDataStatus is left
        /// untouched.
        /// </summary>
        private async Task LoadIosPhoneDataForAccountAsync(
            WeChatAccountInfo account,
            OfflineDataStore dataStore,
            int generation,
            bool suppressStatus)
        {
            // When the phone-data view is hidden, the method returns before any token source is
            // created, so a load already running is neither cancelled nor replaced.
            if (!IsIosPhoneDataVisible)
            {
                return;
            }

            // The new source is stored in the shared field before the previous one is cancelled.
            // The earlier load's finally block then finds the field no longer pointing at its own
            // source and leaves it alone.
            var cancellation = new CancellationTokenSource();
            var previousCancellation = iosPhoneDataCancellation;
            iosPhoneDataCancellation = cancellation;
            CancelSource(previousCancellation);
            // Interlocked.Increment gives each load its own number, for example 4 for an earlier
            // call and 5 for a later one. That number is handed to IsLoadStillCurrent with the
            // other identifiers.
            var loadVersion = Interlocked.Increment(ref iosPhoneDataLoadVersion);
            // The domain is read once before any await, so the branch taken is fixed for this load
            // even if the selection changes while data is being fetched.
            var domain = SelectedIosPhoneDataDomain;

            // Cancellation ends the load silently through the empty catch. Any other exception
            // from the store propagates to the caller, after the finally block has run.
            try
            {
                // There is no default case, so a domain value not listed here fetches nothing and
                // changes no collection.
                switch (domain)
                {
                    case IosPhoneDataDomain.Contacts:
                    {
                        var contacts = await dataStore.GetIosContactsAsync(cancellation.Token);
                        // The currency check runs after the await and before any collection is
                        // touched. A stale or cancelled load therefore returns and leaves the
                        // previously shown cards intact.
                        if (!IsLoadStillCurrent(account, dataStore, generation, loadVersion, cancellation.Token))
                        {
                            return;
                        }

                        // The collection is cleared and refilled in full, so IosContactsCount,
                        // read below, reflects only the freshly fetched contacts.
                        IosContacts.Clear();
                        foreach (var contact in contacts)
                        {
                            IosContacts.Add(new IosContactCard(contact));
                        }

                        // FirstOrDefault yields null when the store returned no contacts, leaving
                        // nothing selected.
                        SelectedIosContact = IosContacts.FirstOrDefault();
                        if (!suppressStatus)
                        {
                            // The message is concatenated from localized fragments around the
                            // count, and the count is formatted with a format string also taken
                            // from UiStrings.
                            IosPhoneDataStatus = Localization.UiStrings.bao()
                                + IosContactsCount.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.NR();
                        }

                        break;
                    }

                    case IosPhoneDataDomain.Calls:
                    {
                        var calls = await dataStore.GetIosCallsAsync(cancellation.Token);
                        if (!IsLoadStillCurrent(account, dataStore, generation, loadVersion, cancellation.Token))
                        {
                            return;
                        }

                        IosCalls.Clear();
                        foreach (var call in calls)
                        {
                            IosCalls.Add(new IosCallCard(call));
                        }

                        SelectedIosCall = IosCalls.FirstOrDefault();
                        if (!suppressStatus)
                        {
                            IosPhoneDataStatus = Localization.UiStrings.baP()
                                + IosCallsCount.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.Nq();
                        }

                        break;
                    }

                    case IosPhoneDataDomain.Sms:
                    {
                        var conversations = await dataStore.GetIosSmsConversationsAsync(cancellation.Token);
                        if (!IsLoadStillCurrent(account, dataStore, generation, loadVersion, cancellation.Token))
                        {
                            return;
                        }

                        IosSmsConversations.Clear();
                        foreach (var conversation in conversations)
                        {
                            IosSmsConversations.Add(new IosSmsConversationCard(conversation));
                        }

                        // Unlike the other domains, no conversation is auto-selected. The message
                        // list is emptied so messages from a previously opened conversation do not
                        // stay on screen, and the conversation status is reset.
                        IosSmsMessages.Clear();
                        SelectedIosSmsConversation = null;
                        IosSmsConversationStatus = Localization.UiStrings.bac();
                        if (!suppressStatus)
                        {
                            // Two counts are shown: the number of fetched conversations, taken
                            // from the returned list, and IosSmsCount.
                            IosPhoneDataStatus = Localization.UiStrings.bap()
                                + conversations.Count.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.bah()
                                + Localization.UiStrings.Ep()
                                + IosSmsCount.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.Nq();
                        }

                        break;
                    }

                    case IosPhoneDataDomain.Photos:
                    {
                        var photos = await dataStore.GetIosPhotosAsync(false, cancellation.Token);
                        if (!IsLoadStillCurrent(account, dataStore, generation, loadVersion, cancellation.Token))
                        {
                            return;
                        }

                        // The raw photo records are kept in photoRecords rather than bound
                        // directly, and the cards are produced from them afterwards.
                        photoRecords.Clear();
                        photoRecords.AddRange(photos);
                        // The backup root is either forced to null when suppressed or resolved
                        // again from the account's DataIsolationKey and parent directory,
                        // replacing any root kept from an earlier load.
                        iosPhotoBackupRoot = iosPhotoBackupRootSuppressed
                            ? null
                            : ResolveBackupRoot(account.DataIsolationKey, GetAccountParentDirectory(account));
                        // The cards are rebuilt only after both the records and the backup root
                        // have been updated for this load.
                        RebuildIosPhotoCards();
                        // The missing count is taken from the fetched records, using
                        // IsPhotoMissing as the predicate, and is the third count in the photo
                        // status after the total and deleted counts.
                        long missingCount = photos.Count(IsPhotoMissing);
                        if (!suppressStatus)
                        {
                            IosPhoneDataStatus = Localization.UiStrings.baQ()
                                + IosPhotosCount.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.avU()
                                + Localization.UiStrings.bAT()
                                + IosDeletedPhotosCount.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.Fi()
                                + Localization.UiStrings.BZb()
                                + missingCount.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.ab();
                        }

                        break;
                    }

                    case IosPhoneDataDomain.Notes:
                    {
                        var notes = await dataStore.GetIosNotesAsync(cancellation.Token);
                        if (!IsLoadStillCurrent(account, dataStore, generation, loadVersion, cancellation.Token))
                        {
                            return;
                        }

                        // The same pattern applies here: replace the cards, select the first note
                        // or null, then report IosNotesCount.
                        IosNotes.Clear();
                        foreach (var note in notes)
                        {
                            IosNotes.Add(new IosNoteCard(note));
                        }

                        SelectedIosNote = IosNotes.FirstOrDefault();
                        if (!suppressStatus)
                        {
                            IosPhoneDataStatus = Localization.UiStrings.baq()
                                + IosNotesCount.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.Nq();
                        }

                        break;
                    }

                    case IosPhoneDataDomain.VoiceMemos:
                    {
                        // Voice memos follow the same check-then-replace order, so nothing is
                        // cleared if this load has been superseded.
                        var voiceMemos = await dataStore.GetIosVoiceMemosAsync(cancellation.Token);
                        if (!IsLoadStillCurrent(account, dataStore, generation, loadVersion, cancellation.Token))
                        {
                            return;
                        }

                        IosVoiceMemos.Clear();
                        foreach (var voiceMemo in voiceMemos)
                        {
                            IosVoiceMemos.Add(new IosVoiceMemoCard(voiceMemo));
                        }

                        SelectedIosVoiceMemo = IosVoiceMemos.FirstOrDefault();
                        if (!suppressStatus)
                        {
                            IosPhoneDataStatus = Localization.UiStrings.baR()
                                + IosVoiceMemosCount.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.Nq();
                        }

                        break;
                    }

                    case IosPhoneDataDomain.Calendar:
                    {
                        // Calendar events are fetched with the load's token, so cancelling this
                        // source from a newer call can end the fetch early.
                        var calendarEvents = await dataStore.GetIosCalendarEventsAsync(cancellation.Token);
                        if (!IsLoadStillCurrent(account, dataStore, generation, loadVersion, cancellation.Token))
                        {
                            return;
                        }

                        IosCalendarEvents.Clear();
                        foreach (var calendarEvent in calendarEvents)
                        {
                            IosCalendarEvents.Add(new IosCalendarEventCard(calendarEvent));
                        }

                        SelectedIosCalendarEvent = IosCalendarEvents.FirstOrDefault();
                        if (!suppressStatus)
                        {
                            IosPhoneDataStatus = Localization.UiStrings.bar()
                                + IosCalendarCount.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.baS();
                        }

                        break;
                    }

                    case IosPhoneDataDomain.Reminders:
                    {
                        // The reminders branch selects the first reminder card, or null when none
                        // were returned.
                        var reminders = await dataStore.GetIosRemindersAsync(cancellation.Token);
                        if (!IsLoadStillCurrent(account, dataStore, generation, loadVersion, cancellation.Token))
                        {
                            return;
                        }

                        IosReminders.Clear();
                        foreach (var reminder in reminders)
                        {
                            IosReminders.Add(new IosReminderCard(reminder));
                        }

                        SelectedIosReminder = IosReminders.FirstOrDefault();
                        if (!suppressStatus)
                        {
                            IosPhoneDataStatus = Localization.UiStrings.bas()
                                + IosRemindersCount.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.Nq();
                        }

                        break;
                    }

                    case IosPhoneDataDomain.Bookmarks:
                    {
                        // The bookmarks branch mirrors the others, and its status message ends
                        // with its own localized fragment.
                        var bookmarks = await dataStore.GetIosBookmarksAsync(cancellation.Token);
                        if (!IsLoadStillCurrent(account, dataStore, generation, loadVersion, cancellation.Token))
                        {
                            return;
                        }

                        IosBookmarks.Clear();
                        foreach (var bookmark in bookmarks)
                        {
                            IosBookmarks.Add(new IosBookmarkCard(bookmark));
                        }

                        SelectedIosBookmark = IosBookmarks.FirstOrDefault();
                        if (!suppressStatus)
                        {
                            IosPhoneDataStatus = Localization.UiStrings.baT()
                                + IosBookmarksCount.ToString(Localization.UiStrings.Jq())
                                + Localization.UiStrings.SW();
                        }

                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The shared field is cleared only if it still holds this load's source. If a
                // newer call has already replaced it, the newer source must stay reachable so that
                // a later call can cancel it.
                if (ReferenceEquals(iosPhoneDataCancellation, cancellation))
                {
                    iosPhoneDataCancellation = null;
                }

                // The source is disposed in every case, whether the load completed, returned early
                // as stale, or was cancelled by a newer call.
                cancellation.Dispose();
            }
        }
    }
}
