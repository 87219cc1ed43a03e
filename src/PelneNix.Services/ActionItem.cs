using PelneNix.Core;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>The things a manager needs doing, in the order they need doing.</summary>
public sealed record ActionItem(ActionKind Kind, int Count, string Title, string Detail, bool Urgent);
