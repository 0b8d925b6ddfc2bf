/*
 * Starts calls by passing a Conference to ConferenceHelper.CreateAsync. One overload builds a
 * default Conference itself, and the other takes one the caller has prepared.
 */
using Unibase.Core.Helpers;
using Unibase.Core.Helpers.Conference.Requests;
using Unibase.Platform.Managers;
using System.Threading.Tasks;
using UniConnect.Calls.Enums;


namespace UniConnect.Calls.Managers
{
	public class CallManager : ICallManager, IManager
	{
		public async Task CreateCallAsync(CallType callType)
		{
			Conference c=new Conference();

			await ConferenceHelper.CreateAsync(c);
		}
		

		public async Task CreateCallAsync(Conference c)
		{
			await ConferenceHelper.CreateAsync(c);
		}
	}
}
