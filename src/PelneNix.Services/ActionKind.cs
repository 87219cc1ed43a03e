/*
 * Lists the kinds of item that can call for attention, from pending leave to upcoming leave.
 */
using PelneNix.Core;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

public enum ActionKind
{
    PendingLeave,
    TimesheetsToReview,
    ExpiredDocuments,
    ExpiringDocuments,
    MissingClockOuts,
    PendingCorrections,
    UpcomingLeave,
}
