/*
 * Exercises the user directory with a fresh SID. The first GetUserData call creates a record whose
 * salts later reads return unchanged. Saved preferences survive deleting the offline policy, so
 * the policy is stored apart from the user data.
 */
using System;
using System.Collections.Generic;
using TelveTec.User;
using Xunit;

namespace TelveTec.Tests
{
    public class UserDirectoryTests
    {
        [Fact]
        public void FirstReadStoresStableSaltsAndDataOutlivesAPolicyDelete()
        {
            // The random suffix gives each run its own SID, so a record left by an earlier run
            // cannot turn the first GetUserData call into a plain read.
            string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");

            Assert.Null(UserDirectory.GetOfflinePolicy(sid));
            UserData created = UserDirectory.GetUserData(sid);
            UserData read = UserDirectory.GetUserData(sid);
            Assert.Equal(44, created.RememberedDevicesOnlineSalt.Length);
            Assert.Equal(created.RememberedDevicesOnlineSalt, read.RememberedDevicesOnlineSalt);
            Assert.Equal(created.RememberedDevicesOfflineSalt, read.RememberedDevicesOfflineSalt);

            read.Locale = "fr";
            read.AutoPush = true;
            UserDirectory.SetData(sid, read);
            UserDirectory.SetOfflinePolicy(sid, new UserOfflinePolicy { IsBypassEnabled = true, OfflineBypassCodes = new List<string> { "123456789" } });
            Assert.Equal(new[] { "123456789" }, UserDirectory.GetOfflinePolicy(sid).OfflineBypassCodes);

            // Only the offline policy is removed here; the assertions below check that locale,
            // AutoPush and the salt are untouched.
            UserDirectory.DeleteOfflinePolicy(sid);

            Assert.Null(UserDirectory.GetOfflinePolicy(sid));
            UserData kept = UserDirectory.GetUserData(sid);
            Assert.Equal("fr", kept.Locale);
            Assert.True(kept.AutoPush);
            Assert.Equal(created.RememberedDevicesOnlineSalt, kept.RememberedDevicesOnlineSalt);
        }
    }
}
