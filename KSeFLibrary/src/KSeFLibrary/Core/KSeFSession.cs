/*
 * Holds an opened session's reference number, expiry, encryption data and a settable sequence
 * counter, and reports whether the session is still usable.
 */
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;
using System;

namespace KSeFLibrary.Core
{
    public class KSeFSession
    {
        public string ReferenceNumber { get; init; }
        public DateTimeOffset? ValidUntil { get; init; }
        public EncryptionData Encryption { get; init; }
        public int SequentialNumber { get; set; } = 0;

        /// <summary>
        /// This constructor leaves ReferenceNumber null, so IsValid returns false unless the
        /// properties are set through init.
        /// </summary>
        public KSeFSession() { }
        public KSeFSession(string referenceNumber, DateTimeOffset validUntil, EncryptionData encryption)
        {
            ReferenceNumber = referenceNumber;
            ValidUntil = validUntil;
            Encryption = encryption;
        }
        public KSeFSession(OpenOnlineSessionResponse session, EncryptionData encryption)
        {
            ReferenceNumber = session.ReferenceNumber;
            ValidUntil = session.ValidUntil;
            Encryption = encryption;
        }
        /// <summary>
        /// The current instant, compared against ValidUntil whatever the machine's time zone.
        /// </summary>
        private DateTimeOffset _currentDate => DateTimeOffset.UtcNow;
        public bool IsValid()
        {
            // Valid only with a reference number and more than 10 seconds left. With ValidUntil at
            // 12:00:00 UTC, the session turns invalid from 11:59:50. A null ValidUntil makes the
            // comparison false, so the session counts as invalid.
            return ReferenceNumber is not null &&
                   ValidUntil > _currentDate.AddSeconds(10);
        }
    }
}
