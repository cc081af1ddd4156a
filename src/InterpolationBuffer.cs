/*
 * A generic jitter buffer advanced from fixed updates. Every sendRateTick calls, the server
 * invokes sendSnapshot, while a client dequeues buffered snapshots into onSnapshot. Playback waits
 * in the filling state until Enqueue reaches initalFill. The client counts consecutive ticks where
 * the count is below min_buffer, above max_buffer or within range, and after enough ticks it
 * refills or plays extra snapshots; subclasses can react through the OnBuffer hooks.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class InterpolationBuffer<T>
{
    /// <summary>
    /// Number of consecutive send ticks in one state before a correction.
    /// </summary>
    private const int TICKS_BEFORE_CORRECTION = 10;
    
    protected Queue<T> buffer;

    protected uint min_buffer;
    protected uint max_buffer;
    protected uint initalFill;

    protected bool bFilling;

    private uint sendRateTick;
    private uint currentTick;
    private float lastFixedDeltaTimeTick;
    private int numOfSequentialFramesWithTooSmallBuffer;
    private int numOfSequentialFramesWithTooLargeBuffer;
    private int numOfSequentialFramesWithPerfectBuffer;

    private SendSnapshot sendSnapshot;
    private OnSnapshot onSnapshot;

    public int Count => buffer.Count;

    private Func<bool> onBufferEmpty;

    public delegate void OnSnapshot(T snapshot, bool bSkipping);

    public delegate void SendSnapshot();

    public InterpolationBuffer(SendSnapshot sendSnapshot, OnSnapshot onSnapshot, uint sendRateTick, uint initalFill,
        uint min_buffer, uint max_buffer)
    {
        this.sendSnapshot = sendSnapshot;
        this.onSnapshot = onSnapshot;

        this.initalFill = initalFill;
        this.sendRateTick = sendRateTick;
        this.min_buffer = min_buffer;
        this.max_buffer = max_buffer;

        bFilling = true;

        buffer = new Queue<T>();
    }

    /// <summary>
    /// currentTick counts fixed calls; with sendRateTick 3, work happens on calls 3, 6, 9 and so
    /// on.
    /// </summary>
    public void UpdateRecieveSendBufferFixed(bool bIsServer)
    {
        currentTick++;
        if (currentTick == sendRateTick)
        {
            currentTick = 0;
            // Exposed through GetLastFixedDeltaTimeTick as the start time for interpolating toward
            // the snapshot handed out now.
            lastFixedDeltaTimeTick = Time.fixedTime;
            if (bIsServer)
            {
                UpdateServer(sendSnapshot);
            }
            else
            {
                UpdateClient(onSnapshot);
            }
        }
    }

    protected virtual void UpdateServer(SendSnapshot sendSnapshot)
    {
        sendSnapshot.Invoke();
    }

    protected virtual void UpdateClient(OnSnapshot onSnapshot)
    {
        if (bFilling)
        {
            return;
        }

        // Number of snapshots handed to onSnapshot on this tick.
        int ticks = 1;
        int bufferCount = Count;

        // An empty buffer may be refilled by the optional callback; if the callback returns true,
        // the count is read again and playback goes on. Otherwise the tick counts as too small,
        // and after 10 such ticks the buffer goes back to filling.
        if (bufferCount == 0)
        {
            bool bRefilled = false;
            OnBufferEmpty();
            if (onBufferEmpty != null)
            {
                if (onBufferEmpty.Invoke())
                {
                    bRefilled = true;
                    bufferCount = Count;
                }
                else
                {
                    bRefilled = false;
                }
            }

            if (!bRefilled)
            {
                numOfSequentialFramesWithTooSmallBuffer++;
                numOfSequentialFramesWithTooLargeBuffer = 0;
                if (numOfSequentialFramesWithTooSmallBuffer >= TICKS_BEFORE_CORRECTION)
                {
                    // reached zero. wait for buffer to fill up a bit before running again
                    bFilling = true;
                }

                return;
            }
        }

        // Until 10 consecutive low ticks, one snapshot is still played per tick.
        if (bufferCount < min_buffer)
        {
            numOfSequentialFramesWithTooSmallBuffer++;
            numOfSequentialFramesWithTooLargeBuffer = 0;
            numOfSequentialFramesWithPerfectBuffer = 0;
            if (numOfSequentialFramesWithTooSmallBuffer >= TICKS_BEFORE_CORRECTION)
            {
                bFilling = true;
                OnBufferEmpty();
                return;
            }
        }
        else if (bufferCount > max_buffer)
        {
            // The counter is not reset after a correction, so three snapshots play on every tick
            // while the buffer stays above max; with max 5 and a count of 8 for 10 ticks, one
            // burst brings it to 5 and the next tick resets the counter.
            numOfSequentialFramesWithTooLargeBuffer++;
            numOfSequentialFramesWithTooSmallBuffer = 0;
            numOfSequentialFramesWithPerfectBuffer = 0;
            // skipping ticks.
            if (numOfSequentialFramesWithTooLargeBuffer >= TICKS_BEFORE_CORRECTION)
            {
                ticks += 2;
                OnBufferFull();
            }
        }
        else
        {
            numOfSequentialFramesWithTooLargeBuffer = 0;
            numOfSequentialFramesWithTooSmallBuffer = 0;
            numOfSequentialFramesWithPerfectBuffer++;
            if (numOfSequentialFramesWithPerfectBuffer >= TICKS_BEFORE_CORRECTION)
            {
                OnBufferPerfect();
            }
        }
        
        // All but the last snapshot are flagged as skipping; Dequeue yields default when fewer
        // remain than ticks.
        for (int i = 0; i < ticks; i++)
        {
            onSnapshot.Invoke(Dequeue(), !((i + 1) == ticks));
        }
    }

    protected virtual void OnBufferEmpty()
    {
    }

    protected virtual void OnBufferFull()
    {
    }

    protected virtual void OnBufferPerfect()
    {
    }

    /// <summary>
    /// With initalFill 0, every Enqueue clears the filling state.
    /// </summary>
    public void Enqueue(T value)
    {
        buffer.Enqueue(value);
        if (buffer.Count >= initalFill)
            bFilling = false;
    }

    public T PeekEnd()
    {
        // Walks the whole queue and returns default when it is empty.
        return buffer.LastOrDefault();
    }

    public T PeekNext()
    {
        // Queue.Peek throws InvalidOperationException on an empty queue.
        return buffer.Peek();
    }

    /// <summary>
    /// Returns default(T) instead of throwing when the queue is empty.
    /// </summary>
    public T Dequeue()
    {
        T val = default;
        if (buffer.Count > 0)
        {
            val = buffer.Dequeue();
        }

        return val;
    }

    public void ClearBuffer()
    {
        buffer.Clear();
    }

    public uint GetMinBuffer()
    {
        return min_buffer;
    }

    public uint GetMaxBuffer()
    {
        return max_buffer;
    }

    public uint GetInitalFill()
    {
        return initalFill;
    }

    public void SetBufferEmptyFunc(Func<bool> onBufferEmpty)
    {
        this.onBufferEmpty = onBufferEmpty;
    }

    public float GetLastFixedDeltaTimeTick()
    {
        return lastFixedDeltaTimeTick;
    }
}
