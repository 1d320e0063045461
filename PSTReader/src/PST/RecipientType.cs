/*
 * Recipient kinds numbered 0 to 3 in declaration order, with Originator as 0.
 */
using System;

namespace PSTReader.PST;

[Flags]
public enum RecipientType { Originator, To, Cc, Bcc };
