/*
 * Carries one page of journal entries, a next offset and an incomplete-tail flag.
 */
namespace BriviRa.Audit;
public sealed record ConnectionJournalPage(
    IReadOnlyList<ConnectionJournalEntry> Entries, long? NextOffset, bool HasIncompleteTail);
