/*
 * Drives a GenericQueue from a self-rescheduling timer: each tick dequeues at most one message,
 * raises Processing with its object, then deletes the message, or raises Error if any step throws.
 * The delay before the next tick depends on the outcome: IntervalOnProcessing,
 * IntervalOnEmptyQueue or IntervalOnError, all in milliseconds. Start must run before any tick
 * happens, and Stop ends the cycle.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace lorvinix.Data.Azure.Queues
{
    public class QueueProcessorProcessingEventArgs<T> : EventArgs
    {
        private T _item;

        public QueueProcessorProcessingEventArgs(T item)
        {
            _item = item;
        }

        public T Item
        {
            get { return _item; }
        }
    }

    /// <summary>
    /// Item is default(T) when BeginDequeue itself threw, since no object was read yet.
    /// </summary>
    public class QueueProcessorErrorEventArgs<T> : EventArgs
    {
        private T _item;
        private Exception _ex;

        public QueueProcessorErrorEventArgs(T item, Exception ex)
        {
            _item = item;
            _ex = ex;
        }

        public T Item
        {
            get { return _item; }
        }

        public Exception Exception
        {
            get { return _ex; }
        }
    }

    public class GenericQueueProcessor<T>
    {
        private GenericQueue<T> _queue;
        private System.Timers.Timer _timer;
        private Int32 _timerInterval;
        private Boolean _isRunning;

        public event EventHandler<QueueProcessorProcessingEventArgs<T>> Processing;
        public event EventHandler<QueueProcessorErrorEventArgs<T>> Error;

        public GenericQueueProcessor(GenericQueue<T> queue)
        {
            if (queue == null)
            {
                throw new ArgumentNullException("queue");
            }

            this._queue = queue;
            this.MessageVisibilityTimeout = TimeSpan.FromSeconds(30);
        }

        public GenericQueue<T> Queue
        {
            get { return _queue; }
        }

        public Int32 IntervalOnProcessing
        {
            get;
            set;
        }

        public Int32 IntervalOnEmptyQueue
        {
            get;
            set;
        }

        public Int32 IntervalOnError
        {
            get;
            set;
        }

        public Boolean IsRunning
        {
            get { return _isRunning; }
        }

        public TimeSpan MessageVisibilityTimeout
        {
            get;
            set;
        }

        public void Start()
        {
            // Defaults are 1 ms between processed messages, one minute after finding the queue
            // empty and one second after an error.
            Start(1, 60000, 1000);
        }

        public void Start(Int32 intervalOnProcessing,
                           Int32 intervalOnEmptyQueue,
                           Int32 intervalOnError)
        {
            IntervalOnProcessing = intervalOnProcessing;
            IntervalOnEmptyQueue = intervalOnEmptyQueue;
            IntervalOnError = intervalOnError;
            // The first tick uses whatever Interval the timer already has, which is 100 ms for a
            // newly created timer, not any of these intervals.
            InitializeTimer();

            this._isRunning = true;
            _timer.Start();
        }

        public void Stop()
        {
            this._isRunning = false;
            if (_timer != null)
            {
                _timer.Stop();
            }
        }

        private void InitializeTimer()
        {
            // The timer is created once and reused by later Start calls, so the Elapsed handler is
            // attached only once.
            if (_timer == null)
            {
                _timer = new System.Timers.Timer();
                _timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                // With AutoReset off, each tick fires once; the next tick comes only from setting
                // Interval at the end of timer_Elapsed.
                _timer.AutoReset = false;
            }
        }

        private void timer_Elapsed(object source, ElapsedEventArgs e)
        {
            // Skips a tick that was already pending when Stop ran; returning here also skips the
            // Interval assignment, so nothing further is scheduled.
            if (!this._isRunning)
            {
                return;
            }

            T item = default(T);
            try
            {
                DequeueReceipt receipt;

                item = Queue.BeginDequeue(MessageVisibilityTimeout, out receipt);

                // An empty queue leaves the receipt without a message id, whatever T is, so a
                // value-type default is never handed to Processing.
                if (receipt.MessageId != null)
                {
                    // Processing Event
                    OnProcessing(new QueueProcessorProcessingEventArgs<T>(item));

                    // The message is deleted only after Processing returns. If a handler throws,
                    // it reappears after MessageVisibilityTimeout, and once dequeued more than 4
                    // times BeginDequeue deletes it as poison.
                    Queue.EndDequeue(receipt);
                    _timerInterval = IntervalOnProcessing;
                }
                else
                {
                    _timerInterval = IntervalOnEmptyQueue;
                }
            }
            catch (Exception ex)
            {
                OnError(new QueueProcessorErrorEventArgs<T>(item, ex));
                _timerInterval = IntervalOnError;
            }

            // Assigning Interval to the stopped one-shot timer raises Elapsed once more after this
            // delay, which keeps the loop going; each interval must therefore be positive.
            _timer.Interval = _timerInterval;
        }

        protected virtual void OnProcessing(QueueProcessorProcessingEventArgs<T> e)
        {
            if (Processing != null)
                Processing(this, e);
        }

        protected virtual void OnError(QueueProcessorErrorEventArgs<T> e)
        {
            if (Error != null)
                Error(this, e);
        }
    }
}
