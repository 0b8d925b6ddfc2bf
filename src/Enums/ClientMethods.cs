/*
 * Numbered names for client-side methods, with values running 1 through 21 and no gaps.
 */
using System.ComponentModel.DataAnnotations;
using Unibase.Platform.Data;

namespace UniConnect.Chats.Enums
{
	/// <summary>
	/// Keep member names exactly as written, casing included, because Enum.ToString and Enum.Parse
	/// work on these names.
	/// </summary>
	public enum ClientMethods
    {
		onUserTyping = 1,
        onMessageReceived = 2,
		EnableVedio = 3,
		UpdateDeliveryStatus = 4,
		UpdateReadStatus = 5,
		Editedmsg = 6,
		Deleteforeveryone = 7,
		ChangeProfileImage = 8,
		OnGroupNameChanged = 9,
		OnPrivateWindowOpened = 10,
		EnableMeeting = 11,
		updateadminstatus = 12,
		updategroupdetails = 13,
		onlinestatus = 14,
		updatedstatus = 15,
		GetChatUnreadCount = 16,
		updatechatcount = 17,
		removeadmin = 18,
		makeadmin = 19,
		addParticipants = 20,
		removeparticipant = 21


	}
}
