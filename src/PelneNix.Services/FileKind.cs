/*
 * Lists the kinds of stored file: photos, logos, documents and leave attachments.
 */
using PelneNix.Core;
using PelneNix.Core.Validation;

namespace PelneNix.Services;

public enum FileKind
{
    Photo,
    Logo,
    Document,
    LeaveAttachment,
}
