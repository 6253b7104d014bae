/*
 * Bindable row of an access list, holding its position, card ID, PC, lock and access times and a
 * reason. Each setter stores the value and raises PropertyChanged with the property's name only
 * when the value differs, so writing an equal value leaves bound views untouched.
 */
using System;

namespace SmartIntego
{
    public sealed class AccessListViewModel2 : ViewModelBase
    {
        private int _index;
        private string _cardId;
        private DateTime _pcTime;
        private DateTime _lockTime;
        private DateTime _accessTime;
        private string _reason;

        public int Index
        {
            get
            {
                return _index;
            }
            set
            {
                if (_index != value)
                {
                    _index = value;
                    OnPropertyChanged("Index");
                }
            }
        }

        /// <summary>
        /// Strings compare by value, so null and an empty card ID count as different and a switch
        /// between them notifies.
        /// </summary>
        public string CardId
        {
            get
            {
                return _cardId;
            }
            set
            {
                if (_cardId != value)
                {
                    _cardId = value;
                    OnPropertyChanged("CardId");
                }
            }
        }

        /// <summary>
        /// DateTime equality compares ticks only, not Kind, so the same clock value in UTC and in
        /// local form raises no notification.
        /// </summary>
        public DateTime PcTime
        {
            get
            {
                return _pcTime;
            }
            set
            {
                if (_pcTime != value)
                {
                    _pcTime = value;
                    OnPropertyChanged("PcTime");
                }
            }
        }

        public DateTime LockTime
        {
            get
            {
                return _lockTime;
            }
            set
            {
                if (_lockTime != value)
                {
                    _lockTime = value;
                    OnPropertyChanged("LockTime");
                }
            }
        }

        public DateTime AccessTime
        {
            get
            {
                return _accessTime;
            }
            set
            {
                if (_accessTime != value)
                {
                    _accessTime = value;
                    OnPropertyChanged("AccessTime");
                }
            }
        }

        /// <summary>
        /// As with CardId, a null reason and an empty one differ.
        /// </summary>
        public string Reason
        {
            get
            {
                return _reason;
            }
            set
            {
                if (_reason != value)
                {
                    _reason = value;
                    OnPropertyChanged("Reason");
                }
            }
        }
    }
}
