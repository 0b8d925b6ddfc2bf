/*
 * Delivery stages of a message in rising order: Sent, Delivered, Read.
 */
using System.ComponentModel.DataAnnotations;
using Unibase.Platform.Data;

namespace UniConnect.Chats.Enums
{
	public enum MessageStatus
    {
		Sent = 1,
		Delivered = 2,
		Read = 3
	}
}
