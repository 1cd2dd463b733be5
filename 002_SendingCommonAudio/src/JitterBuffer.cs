namespace Sending.Common.Audio;

/// <summary>
/// Reorders incoming PCM frames by sequence number and holds a few back before playback starts, so
/// late packets can still be played in order. All state is guarded by one lock.
/// </summary>
public sealed class JitterBuffer
{
    private readonly SortedDictionary<uint, short[]> _buffer = new();
    private readonly object _lock = new();
    private uint _nextExpectedSequence = 0;
    private bool _synchronized = false;
    private bool _playbackStarted = false;
    private readonly int _minBufferFrames;
    private readonly int _maxBufferFrames;

    public JitterBuffer(int minBufferMs = 20, int maxBufferFrames = 10)
    {
        // One frame per 20 ms, with at least two frames held: the default 20 ms gives max(2, 1) =
        // 2.
        _minBufferFrames = Math.Max(2, minBufferMs / 20);
        _maxBufferFrames = maxBufferFrames;
    }

    public void Push(uint sequence, short[] pcmFrame)
    {
        lock (_lock)
        {
            if (!_synchronized)
            {
                _nextExpectedSequence = sequence;
                _synchronized = true;
            }
            // A jump beyond the buffer's reach either way, such as a sender that restarts its
            // numbering, resynchronizes on the new sequence.
            else if (sequence > _nextExpectedSequence + (uint)_maxBufferFrames
                || sequence + (uint)_maxBufferFrames < _nextExpectedSequence)
            {
                _buffer.Clear();
                _nextExpectedSequence = sequence;
                _playbackStarted = false;
            }
            // A frame whose turn has passed would never be played or removed, so it is dropped.
            else if (sequence < _nextExpectedSequence)
            {
                return;
            }

            // Capacity is enforced by dropping the lowest sequence, even if it is the next one
            // due; a duplicate only overwrites its entry and drops nothing.
            if (_buffer.Count >= _maxBufferFrames && !_buffer.ContainsKey(sequence))
            {
                var oldestKey = _buffer.Keys.First();
                _buffer.Remove(oldestKey);
            }

            _buffer[sequence] = pcmFrame;
        }
    }

    public short[]? Pull()
    {
        lock (_lock)
        {
            if (_buffer.Count == 0) return null;
            // Pre-buffering applies only before the first frame is released; after that any
            // buffered frame can be played.
            if (!_playbackStarted && _buffer.Count < _minBufferFrames) return null;

            _playbackStarted = true;

            if (_buffer.TryGetValue(_nextExpectedSequence, out var frame))
            {
                _buffer.Remove(_nextExpectedSequence);
                _nextExpectedSequence++;
                return frame;
            }

            // On a gap, a distance of up to 3 frames is waited out one pull at a time; a larger
            // gap jumps straight to the oldest buffered frame.
            if (_buffer.Count > 0)
            {
                var oldestSequence = _buffer.Keys.First();
                if (oldestSequence > _nextExpectedSequence + 3)
                {
                    _nextExpectedSequence = oldestSequence;
                    var skipFrame = _buffer[oldestSequence];
                    _buffer.Remove(oldestSequence);
                    _nextExpectedSequence++;
                    return skipFrame;
                }
                // A null return here still advances the expected sequence, so a lost frame costs
                // one pull.
                _nextExpectedSequence++;
            }

            return null;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _buffer.Clear();
            _nextExpectedSequence = 0;
            _synchronized = false;
            _playbackStarted = false;
        }
    }
}
