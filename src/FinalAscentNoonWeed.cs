using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Put on each of the round's tumbleweeds: when its lifetime runs out it shrinks away over
    /// the last second and the master client destroys the network object; one that falls far
    /// below where it started goes too.
    /// </summary>
    internal sealed class FinalAscentNoonWeed : MonoBehaviour
    {
        /// <summary>
        /// Every tumbleweed is created with its own badge in InstantiationData: High Noon's
        /// live 40 s, Haboob's 30 s; any other badge gets no lifetime and is not the round's.
        /// </summary>
        internal static float LifeFor(object badge)
        {
            // object.Equals compares a string badge by value.
            if (object.Equals(badge, FinalAscentHighNoonWeeds.Badge)) return NoonLife;
            if (object.Equals(badge, "FA_HaboobWeed")) return 30f;
            return 0f;
        }

        /// <summary>How many tumbleweeds with this badge stand right now.</summary>
        internal static int Count(string badge)
        {
            int count = 0;
            foreach (FinalAscentNoonWeed weed in All)
                if (weed.Badge == badge) count++;
            return count;
        }

        internal static readonly List<FinalAscentNoonWeed> All = new List<FinalAscentNoonWeed>();

        private const float NoonLife = 40f;
        private const float ShrinkSeconds = 1f;
        private const float Lost = 150f;            // fallen this far below its spot: gone

        private PhotonView _view;
        private float _born;
        private float _startY;
        private Vector3 _scale;

        internal string Badge = FinalAscentHighNoonWeeds.Badge;
        internal float Life = NoonLife;
        private bool _gone;

        /// <summary>Burn it out now: shrink away and leave within a second.</summary>
        internal void Expire()
        {
            // The min only ever brings the end closer. With a 40 s life at time 100, _born becomes
            // at most 61, which leaves at most 1 s of shrinking.
            _born = Mathf.Min(_born, Time.time - Life + ShrinkSeconds);
        }

        private void Awake()
        {
            _view = GetComponent<PhotonView>();
            // Life is counted from Awake, which runs when the component is added in Start's
            // postfix.
            _born = Time.time;
            _startY = transform.position.y;
            _scale = transform.localScale;
        }

        private void OnEnable()
        {
            // The Contains guard keeps a re-enabled weed from being counted twice.
            if (!All.Contains(this)) All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        private void Update()
        {
            float t = Time.time - _born;
            float left = Life - t;
            if (left < ShrinkSeconds)
                transform.localScale = _scale * Mathf.Max(0.01f, left / ShrinkSeconds);

            if (_gone || !PhotonNetwork.IsMasterClient) return;
            if (left > 0f && transform.position.y > _startY - Lost) return;

            // _gone stops a second Destroy in the frames before the object is actually gone.
            _gone = true;
            All.Remove(this);
            try
            {
                if (_view != null) PhotonNetwork.Destroy(_view);
                else Destroy(gameObject);
            }
            catch (Exception) { Destroy(gameObject); }
        }
    }
}
