/*
 * Serializable holder for a job's pay amount, a single integer.
 */
using System;

[Serializable]
public struct JobInfo
{
    public int jobPayAmount;
}
