/*
 * Content kinds of a message, with values starting at 1, so an uninitialized value of 0 matches no
 * member.
 */
using System.ComponentModel.DataAnnotations;
using Unibase.Platform.Data;

namespace UniConnect.Chats.Enums
{
    public enum MessageType
    {
        Text = 1,
        Log = 2,
        Url = 3,
        File = 4,
        FileAndUrl = 5,
        Audio = 6,
        Video = 7,
        Image = 8,
		Unknown = 9
	}
}
