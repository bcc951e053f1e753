/*
 * Keeps each timed race effect as an absolute Time.time deadline that Turbo, Slow, Spin and Shield
 * set or extend. FixedTick, called every physics step, turns those deadlines into speed caps,
 * forces and gravity changes on the vehicle that Mine returns. Before touching a vehicle it stores
 * that vehicle's original maxSpeed, so Release and ReleaseAll can put it back.
 */
using System;
using System.Collections.Generic;
using Pigeon.Movement;
using UnityEngine;
using Unity.Netcode;

namespace HubRaceway
{
    // Car state: turbo pad, slow zone, spin-out, shield pickup.
    internal sealed class Car
    {
        private const float MagnetGravity = 26f;
        private const float TurboTopSpeed = 26f;
        private const float TurboPush = 22f;

        private readonly Dictionary<Vehicle, float> touched = new Dictionary<Vehicle, float>();
        private Vehicle car;
        private float baseMaxSpeed;
        private bool magnetOn;
        public float TurboUntil, SlowUntil, SpinUntil, ShieldUntil;
        public bool Frozen;
        public Vector3 FreezeAt;
        public Quaternion FreezeRotation;

        /// <summary>
        /// Returns a vehicle only when the local player both drives and owns it, so every physics
        /// change lands on this client's own car; null means there is nothing to do.
        /// </summary>
        public static Vehicle Mine()
        {
            var p = Player.LocalPlayer;
            if (p == null) return null;
            var v = p.CurrentVehicle;
            return (v != null && v.IsLocalPlayerDriving && v.IsOwner) ? v : null;
        }

        public bool Shielded { get { return Time.time < ShieldUntil; } }

        public void Turbo(float seconds)
        {
            // Max keeps the later deadline: with 3 s left, a 1 s turbo changes nothing, while a 5
            // s one extends it.
            TurboUntil = Mathf.Max(TurboUntil, Time.time + seconds);
            // Speedgate punch + the gates' own burst;
            Vehicle v = Mine();
            if (v != null)
            {
                v.Rigidbody.AddForce(v.transform.forward * 12f, ForceMode.VelocityChange);
                try { BurstEffect.InitializeObjectPosition(Global.Instance.SpeedGateEffect, v.transform.position, v.transform.rotation, 0.5f); }
                catch (Exception) { }
            }
            Sound.Play("Play_Speedgate_Boost");
        }

        public void Slow(float seconds)
        {
            if (Shielded) return;
            SlowUntil = Mathf.Max(SlowUntil, Time.time + seconds);
        }

        public void Spin()
        {
            if (Shielded) return;
            SpinUntil = Time.time + 0.9f;
            Vehicle v = Mine();
            // One-time cut to 30%, e.g. 30 m/s drops to 9 m/s; the spin itself is applied by
            // FixedTick.
            if (v != null) v.Rigidbody.linearVelocity *= 0.3f;
        }

        public void Shield(float seconds)
        {
            ShieldUntil = Mathf.Max(ShieldUntil, Time.time + seconds);
            // Picking up a shield also ends any slow or spin already running.
            SlowUntil = SpinUntil = 0f;
        }

        public void Freeze(Vector3 at, Quaternion rotation)
        {
            Frozen = true;
            FreezeAt = at;
            FreezeRotation = rotation;
        }

        // Per FixedUpdate: boost speed cap, drag while slowed, zero-g when in a tube.
        public void FixedTick(Track track, int sample, bool onRoad)
        {
            Vehicle v = Mine();
            if (v != car)
            {
                Release();
                car = v;
                // The cap is read from touched when this vehicle was seen before, so a cap already
                // raised or halved here is never mistaken for the original.
                if (car != null && !touched.TryGetValue(car, out baseMaxSpeed)) touched[car] = baseMaxSpeed = car.maxSpeed;
            }
            if (car == null) return;
            Rigidbody rb = car.Rigidbody;
            float now = Time.time;
            if (Frozen)
            {
                // Pinned where it crossed.
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.position = FreezeAt;
                rb.rotation = FreezeRotation;
                return;
            }
            // Rebuilt from the original each tick so effects never compound: base 20 gives 46
            // under turbo, 10 when slowed, 23 with both.
            float want = baseMaxSpeed;
            if (now < TurboUntil || Shielded) want += TurboTopSpeed;
            if (now < SlowUntil) want *= 0.5f;
            car.maxSpeed = want;
            if (now < TurboUntil || Shielded)
            {
                // Push along the chassis up to the cap.
                if (Vector3.Dot(rb.linearVelocity, car.transform.forward) < want)
                    rb.AddForce(car.transform.forward * TurboPush, ForceMode.Acceleration);
            }
            // Drag proportional to velocity, about 1.2 per second, bleeds speed on top of the
            // halved cap.
            if (now < SlowUntil) rb.AddForce(-rb.linearVelocity * 1.2f, ForceMode.Acceleration);
            // Overwritten every tick, so the car turns at a steady 9 rad/s about its own up axis
            // until the deadline.
            if (now < SpinUntil) rb.angularVelocity = car.transform.up * 9f;

            // A negative sample skips tube handling; inside a tunnel normal gravity is switched
            // off and replaced by a pull of MagnetGravity along the track's right and up
            // directions at that sample.
            if (onRoad && sample >= 0 && track.InTunnel(sample))
            {
                rb.useGravity = false;
                Vector3 local = track.Local(sample, rb.position);
                Vector2 lateral = track.TubeOut(sample, new Vector2(local.x, local.y));
                Vector3 pull = (track.Right[sample] * lateral.x + track.Up[sample] * lateral.y) * MagnetGravity;
                // Cancel the extra gravity this vehicle adds on its own.
                if (car is Blitseg bs) pull -= Vector3.up * bs.data.addGravity;
                rb.AddForce(pull, ForceMode.Acceleration);
                magnetOn = true;
            }
            else if (magnetOn)
            {
                // Gravity is restored only on the first tick after leaving a tunnel, which the
                // magnetOn flag marks.
                rb.useGravity = true;
                magnetOn = false;
            }
        }

        // Restore the caps and gravity on cars the race no longer touches.
        public void Release()
        {
            if (car != null)
            {
                float cap;
                // The touched entry is kept, so if this vehicle returns its true original cap is
                // reused.
                if (touched.TryGetValue(car, out cap)) car.maxSpeed = cap;
                if (magnetOn) car.Rigidbody.useGravity = true;
            }
            magnetOn = false;
            car = null;
        }

        public void ReleaseAll()
        {
            Release();
            foreach (KeyValuePair<Vehicle, float> kv in touched) if (kv.Key != null) kv.Key.maxSpeed = kv.Value;
            touched.Clear();
        }
    }
}
