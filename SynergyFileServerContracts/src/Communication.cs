/*
 * Two enums give explicit numeric codes to kinds of message and to the stages of a zipped
 * transfer.
 */
namespace SynergyFileServerContracts
{
    public enum MessageType
    {
        Data = 1,
        Message = 2,
        Action = 3,
        EOM = 0x1A,
    }

    public enum MessageActionType
    {
        ZIPPED_TRANSFER_PREPROCESS = 1,
        ZIPPED_CONTENT_ADD_PROGRESS = 2,
        ZIPPED_TRANSFER_READY = 3,
        ZIPPED_TRANSFER_START = 4,
    }
}
