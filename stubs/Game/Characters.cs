// Stand-in for the game's characters (the game can't be had here): health, damage and death, ground
// contact with fall damage, a character controller that stops when there is no input, jumping, the
// player's seat attachment and food, hits and the on-screen messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private const float FallDamageHeight = 4f, GroundBrake = 20f, GroundFriction = 5f, JumpGrace = 0.1f;
    /// <summary>Base maximum health.</summary>
    public float m_health = 100f;
    public Action m_onDeath;
    protected Rigidbody body;
    private CapsuleCollider capsule;
    private ZNetView view;
    private float health;
    private bool dead, onGround, touched;
    private Vector3 touchPoint;
    private float maxAirAltitude = float.NegativeInfinity, jumpTime = float.NegativeInfinity;

    private void Awake()
    {
        body = GetComponent<Rigidbody>(); capsule = GetComponent<CapsuleCollider>(); view = GetComponent<ZNetView>();
        health = m_health;
    }

    public float GetHealth() => health;
    protected void SetMaxHealth(float max) { health = Math.Min(health, max); }
    public bool IsDead() => dead;
    public bool IsOnGround() => onGround;
    public virtual bool IsAttached() => false;
    public bool IsSwimming() => false;
    public bool IsTeleporting() => false;
    public bool InAttack() => false;
    public bool IsKnockedBack() => false;
    public bool IsEncumbered() => false;
    public CapsuleCollider GetCollider() => capsule;
    public ZDOID GetZDOID() => view && view.IsValid() ? view.GetZDO().m_uid : default;

    /// <summary>Takes the hit's total damage off health; at zero the character dies, once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (dead || hit == null) return;
        health -= hit.m_damage.GetTotalDamage();
        if (health > 0f) return;
        health = 0f; dead = true;
        m_onDeath?.Invoke();
    }

    /// <summary>Sets the body's velocity, as far as the body's speed limit allows.</summary>
    public void ForceJump(Vector3 velocity, bool _)
    {
        if (velocity.magnitude > body.maxLinearVelocity) velocity = velocity.normalized * body.maxLinearVelocity;
        body.linearVelocity = velocity;
        jumpTime = Time.time;
    }

    protected void Jump(float speed)
    {
        Vector3 v = body.linearVelocity;
        body.linearVelocity = new Vector3(v.x, speed, v.z);
        jumpTime = Time.time;
    }

    // The engine runs FixedUpdate before its physics step: the contacts gathered during the last step
    // are read here, then cleared for the next.
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        UpdateGroundContact(dt);
        FixedStep(dt);
        // With no input the controller stops: on the ground the horizontal speed is braked away.
        if (onGround && !IsAttached() && body && !body.isKinematic)
        {
            Vector3 v = body.linearVelocity, flat = new Vector3(v.x, 0f, v.z);
            float speed = flat.magnitude, slowed = Math.Max(0f, speed * (1f - GroundFriction * dt) - GroundBrake * dt);
            if (speed > 0f) body.linearVelocity = flat * (slowed / speed) + Vector3.up * v.y;
        }
    }

    protected virtual void FixedStep(float dt) { }

    /// <summary>Reads this step's ground contacts; a landing after a fall of more than 4 m hurts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGroundContact(float dt)
    {
        // Just after a jump the ground it left doesn't count.
        onGround = touched && !IsAttached() && Time.time - jumpTime > JumpGrace;
        touched = false;
        float y = transform.position.y;
        if (IsAttached()) { maxAirAltitude = y; return; }
        if (!onGround) { maxAirAltitude = Math.Max(maxAirAltitude, y); return; }
        float fall = maxAirAltitude - y;
        maxAirAltitude = y;
        if (fall <= FallDamageHeight) return;
        HitData hit = new HitData { m_hitType = HitData.HitType.Fall, m_point = touchPoint, m_dir = Vector3.down };
        hit.m_damage.m_damage = (fall - FallDamageHeight) * 100f / 16f;
        Damage(hit);
    }

    private void OnCollisionEnter(Collision collision) => Touch(collision);
    private void OnCollisionStay(Collision collision) => Touch(collision);
    private void Touch(Collision collision)
    {
        foreach (ContactPoint contact in collision.contacts)
            if (contact.normal.y > 0.5f) { touched = true; touchPoint = contact.point; }
    }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public class Food
    {
        public string m_name;
        /// <summary>Maximum health this food adds.</summary>
        public float m_health;
    }

    public static Player m_localPlayer;
    private readonly List<Food> foods = new List<Food>();
    private float foodTimer;
    private bool attached;
    private Transform attachPoint;
    private string attachAnimation;
    private Vector3 m_detachOffset;

    public List<Food> GetFoods() => foods;
    public void ClearFood() => foods.Clear();

    /// <summary>Applies the foods to maximum health, once a second or at once when forced.</summary>
    private void UpdateFood(float dt, bool forceUpdate)
    {
        foodTimer += dt;
        if (foodTimer < 1f && !forceUpdate) return;
        foodTimer = 0f;
        float bonus = 0f;
        foreach (Food food in foods) bonus += food.m_health;
        SetMaxHealth(m_health + bonus);
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        attached = true; this.attachPoint = attachPoint; this.attachAnimation = attachAnimation; m_detachOffset = detachOffset;
        body.linearVelocity = Vector3.zero; body.useGravity = false; body.isKinematic = true;
        Place(attachPoint.position, attachPoint.rotation);
    }

    /// <summary>Stands up: the player is put at the detach offset from the seat, under gravity again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!attached) return;
        attached = false;
        if (attachPoint) Place(attachPoint.TransformPoint(m_detachOffset), attachPoint.rotation);
        body.isKinematic = false; body.useGravity = true; body.linearVelocity = Vector3.zero;
        attachPoint = null;
    }

    public override bool IsAttached() => attached;
    public Transform GetAttachPoint() => attached ? attachPoint : null;
    public bool IsSitting() => attached && !string.IsNullOrEmpty(attachAnimation);

    /// <summary>The jump key: stands up when seated, else jumps off the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJump()
    {
        if (attached) AttachStop();
        else if (IsOnGround() && !IsDead()) Jump(8f);
    }

    public void Message(MessageHud.MessageType type, string text) => MessageHud.ShowMessage(type, text);

    protected override void FixedStep(float dt)
    {
        if (attached && !attachPoint) AttachStop();
        else if (attached) Place(attachPoint.position, attachPoint.rotation);
        UpdateFood(dt, false);
    }

    private void Place(Vector3 position, Quaternion rotation)
    {
        transform.position = position; transform.rotation = rotation;
        body.position = position; body.rotation = rotation;
    }
}

public class HitData
{
    public enum HitType { Undefined, Impact, Fall }

    public struct DamageTypes
    {
        /// <summary>Untyped damage.</summary>
        public float m_damage;
        public float m_blunt;
        public float GetTotalDamage() => m_damage + m_blunt;
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public bool m_blockable, m_dodgeable;
    public float m_pushForce, m_staggerMultiplier;
    public Collider m_hitCollider;
    public HitType m_hitType;
}

/// <summary>The on-screen messages; here they are printed, e.g. "[Center] text".</summary>
public static class MessageHud
{
    public enum MessageType { Center = 2 }
    internal static void ShowMessage(MessageType type, string text) => Console.WriteLine("[" + type + "] " + text);
}
