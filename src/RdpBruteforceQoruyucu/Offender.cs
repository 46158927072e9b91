/*
 * Mutable per-IP tally: address, failure count, latest failure time.
 */
using System;

namespace ObleRio.RdpBruteforceQoruyucu;

public class Offender
{
    public string Ip;
    public int Failed;
    public DateTime Last;
}
