using PelneNix.Core;

namespace PelneNix.Services;

/// <summary>A recorded balance of one leave type, and what pending requests would take from it.</summary>
public sealed record LeaveBalance(LeaveType Type, int Minutes, int PendingMinutes);
