using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Rigidbody)), DisallowMultipleComponent]
public abstract class PlayerVehicleMovement : HawkNetworkSubBehaviour, IVehicleMovement, IWaterInteract, IExplode
{
    protected const float DestroyDeepWaterTime = 2.0f;
    protected const float DestoryDeepWater = 3.0f;
    protected const float BoostInterval = 1.0f;

    public delegate void OnMovementLocked(PlayerVehicle playerVehicle, bool bMovementLocked);
    public System.Action<Water> onEnteredWater;
    public System.Action<Water> onExitedWater;
    public OnMovementLocked onMovementLockedChanged;
    public delegate void OnVehicleCollisionEnter(Collision collision);
    public OnVehicleCollisionEnter onCollisionEnter;

    protected Vector3 previousVelocity = Vector3.zero;
    protected Vector3 previousAngularVelocity = Vector3.zero;
    protected Vector3 previousPosition = Vector3.zero;
    protected Quaternion previousRotation = Quaternion.identity;

    protected Rigidbody rigidbody;

    protected PlayerVehicle playerVehicle;

    List<WaterMask> waterMasks = new List<WaterMask>();
    protected Water water;
    protected float deepInWater;
    protected float timeInDeepDestroyWater;
    protected bool bDeepDestroyTick;

    private List<object> lockMovementHandles = new List<object>();
    protected float lastBoost = 0.0f;

    protected virtual void Awake()
    {
        rigidbody = GetComponent<Rigidbody>();
        rigidbody.Sleep();
        playerVehicle = GetComponent<PlayerVehicle>();
        playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (!networkObject.IsSceneNetworkObject())
        {
            rigidbody.WakeUp();
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnEnable()
    {

    }

    protected virtual void OnDisable()
    {
        for (int i = 0; i < waterMasks.Count; i++)
        {
            if (waterMasks[i])
            {
                waterMasks[i].RemoveFromMask(this);
            }
        }
        if (water)
        {
            water.RemoveFromWater(this);
        }
        waterMasks.Clear();
        water = null;
    }

    Coroutine fixedUpdateCoroutine;
    private IEnumerator FixedUpdate_Enumerator()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        while (true)
        {
            yield return fixedUpdate;
            FixedUpdate_Special();
        }
    }

    Coroutine updateCoroutine;
    private IEnumerator Update_Enumerator()
    {
        while (true)
        {
            yield return null;
            Update_Special();
        }
    }

    protected virtual void Update_Special()
    {

    }

    protected virtual void FixedUpdate_Special()
    {
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            previousVelocity = rigidbody.velocity;
            previousAngularVelocity = rigidbody.angularVelocity;
            previousPosition = rigidbody.position;
            previousRotation = rigidbody.rotation;
        }
    }

    protected virtual void OnDestroy()
    {

    }

    public void ApplyPreviousVelocity()
    {
        if (rigidbody && playerVehicle && playerVehicle.IsVehicleEnabled())
        {
            rigidbody.velocity = previousVelocity;
            rigidbody.angularVelocity = previousAngularVelocity;
            rigidbody.MovePosition(previousPosition);
            rigidbody.MoveRotation(previousRotation);
            rigidbody.transform.SetPositionAndRotation(previousPosition, previousRotation);
        }
    }

    public virtual void Explode(ExplodeData data)
    {
        if (rigidbody)
        {
            rigidbody.AddForce((rigidbody.position - data.position).normalized * data.force * 0.01f, ForceMode.VelocityChange);
        }
    }

    protected virtual void OnCollisionEnter(Collision collision)
    {
        onCollisionEnter?.Invoke(collision);
    }

    protected virtual void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        if (bVehicleEnabled)
        {
            gameObject.SetActive(true);
            if (updateCoroutine == null)
            {
                updateCoroutine = StartCoroutine(Update_Enumerator());
            }
            if (fixedUpdateCoroutine == null)
            {
                fixedUpdateCoroutine = StartCoroutine(FixedUpdate_Enumerator());
            }
        }
        else
        {
            previousVelocity = Vector3.zero;
            if (updateCoroutine != null)
            {
                StopCoroutine(updateCoroutine);
                updateCoroutine = null;
            }
            if (fixedUpdateCoroutine != null)
            {
                StopCoroutine(fixedUpdateCoroutine);
                fixedUpdateCoroutine = null;
            }
        }
    }

    #region Interface
    public bool IsLockedMovement()
    {
        return lockMovementHandles.Count > 0;
    }

    public Vector3 GetPreviousVelocity()
    {
        return previousVelocity;
    }

    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    public bool IsInWater()
    {
        return water != null && waterMasks.Count == 0;
    }

    public float GetDeepInWater()
    {
        return deepInWater;
    }

    public void Boost(Vector3 boost)
    {
        float timeSinceLastBoost = Time.time - lastBoost;
        if (timeSinceLastBoost < BoostInterval)
        {
            return;
        }

        lastBoost = Time.time;
        if (rigidbody)
        {
            rigidbody.AddForce(boost, ForceMode.VelocityChange);
        }
    }

    public void SetLockMovement(object handle, bool bLocked)
    {
        bool bWasLocked = IsLockedMovement();
        if (bLocked)
        {
            lockMovementHandles.Add(handle);
            if (lockMovementHandles.Count != 1)
            {
                return;
            }
        }
        else
        {
            lockMovementHandles.Remove(handle);
            if (lockMovementHandles.Count != 0)
            {
                return;
            }
        }

        var rbs = GetAllRigidbodies();
        for(var i = 0; i < rbs.Length; ++i)
        {
            rbs[i].isKinematic = bLocked;
        }

        if (bWasLocked != bLocked)
        {
            if (bLocked)
            {
                playerVehicle.AddNotAllowedOptimizationHandle(this);
            }
            else
            {
                playerVehicle.RemoveNotAllowedOptimizationHandle(this);
            }
            onMovementLockedChanged?.Invoke(playerVehicle, bLocked);
        }
    }

    Coroutine waterUpdateCoroutine;
    private IEnumerator UpdateWaterEnumerator()
    {
        while (IsInWater())
        {
            yield return null;
            deepInWater = water.transform.position.y - transform.position.y;

            if (deepInWater >= DestoryDeepWater)
            {
                if (!bDeepDestroyTick)
                {
                    bDeepDestroyTick = true;
                    timeInDeepDestroyWater = Time.time;
                }
            }
            else
            {
                bDeepDestroyTick = false;
            }

            if (bDeepDestroyTick && Time.time - timeInDeepDestroyWater >= DestroyDeepWaterTime)
            {
                bDeepDestroyTick = false;
                playerVehicle.EvacuateAll();
                VanishComponent.VanishAndDestroy(gameObject);
            }
        }
        waterUpdateCoroutine = null;
    }

    protected virtual void OnEnteredWater(Water water)
    {
        onEnteredWater?.Invoke(water);

        if (waterUpdateCoroutine != null)
        {
            StopCoroutine(waterUpdateCoroutine);
            waterUpdateCoroutine = null;
        }
        if (waterUpdateCoroutine == null)
        {
            waterUpdateCoroutine = StartCoroutine(UpdateWaterEnumerator());
        }
    }

    protected virtual void OnExitedWater(Water water)
    {
        onExitedWater?.Invoke(water);
        if (waterUpdateCoroutine != null)
        {
            StopCoroutine(waterUpdateCoroutine);
            waterUpdateCoroutine = null;
        }
    }

    public void OnEnteredWater(Water water, Collider collider)
    {
        this.water = water;
        if (waterMasks.Count == 0)
        {
            OnEnteredWater(water);
        }
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public void OnExitedWater(Water water, Collider collider)
    {
        this.water = null;
        deepInWater = 0.0f;
        OnExitedWater(water);
    }

    public void OnEnteredWaterMask(WaterMask waterMask, Collider collider)
    {
        waterMasks.Add(waterMask);
    }

    public void OnExitedWaterMask(WaterMask waterMask, Collider collider)
    {
        waterMasks.Remove(waterMask);
        if (water && waterMasks.Count == 0)
        {
            OnEnteredWater(water);
        }
    }
    #endregion

    #region Optimizable
    float optimizedReadyTime = 0.0f;
    bool bLastFrameWasReadyOptimized = false;
    public virtual void OnIsOptimizedUpdated(bool bIsOptimized)
    {
        if (rigidbody == null)
        {
            rigidbody = GetComponent<Rigidbody>();
        }
        rigidbody.isKinematic = bIsOptimized;
    }

    public virtual bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        if (bIsOptimized == false)
        {
            if (IsLockedMovement())
            {
                return false;
            }

            bLastFrameWasReadyOptimized = false;
            return true;
        }

        //Make sure that the vehicle is on its stable since we will enable iskinematic
        if (rigidbody == null)
        {
            rigidbody = GetComponent<Rigidbody>();
        }

        if (rigidbody.velocity.magnitude > 0.3f)
        {
            bLastFrameWasReadyOptimized = false;
            return false;
        }

        if (rigidbody.angularVelocity.magnitude > 0.3f)
        {
            bLastFrameWasReadyOptimized = false;
            return false;
        }

        if (bLastFrameWasReadyOptimized == false)
        {
            bLastFrameWasReadyOptimized = true;
            optimizedReadyTime = Time.time;
            return false;
        }

        //Wait 3 seconds for the rigidbody to be stable before it is stopped.
        if (Time.time - optimizedReadyTime < 3.0f)
        {
            return false;
        }

        return true;
    }
    #endregion

    protected Rigidbody[] GetAllRigidbodies()
    {
        return GetComponentsInChildren<Rigidbody>();
    }

#if UNITY_EDITOR
    public virtual void OnConvert(Transform originalRoot, Transform copyRoot)
    {

    }
#endif
}
