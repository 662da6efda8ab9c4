/*
 * Lists the states an attachment file can be in.
 */
namespace Lansanex.MyFinances.Maui.Services.Attachments;

public enum AttachmentFileState
{
    New,
    Local,
    PendingUpload,
    Remote,
    NotUploadedYet
}
