/*
 * Replaces the game's two CarAI.SimulationStep overloads with the bodies in CarAIDetour, and can
 * later undo that swap. The outer class keeps static state shared by all calls: the requested
 * flag, whether the swap is installed, an activation gate and one Redirection record per overload.
 * Setting enabled calls Intitialize only after activated is true, and Restore reverts everything
 * and clears all flags. In CarAIDetour, the three-argument step handles path-find results and
 * physics detail level, runs the six-argument step for the vehicle and its trailers, then decides
 * whether to release the vehicle. The six-argument step chooses blown, floating or driven
 * movement; for driven vehicles flagged "on drive" it fills target positions through
 * CustomUpdatePathTargetPositions4Drive, which relies on the segment-position and node helpers
 * further down.
 */
using System;
using System.Reflection;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Math;

namespace CityDrive.Detour
{
  public class CustomCarAI
  {
    /// <summary>
    /// _enabled holds the requested state and _detoured whether the redirections are installed;
    /// Intitialize compares the two to decide whether to install, revert or do nothing.
    /// </summary>
    private static bool _enabled = false;
    private static bool _detoured = false;
    /// <summary>
    /// Pairs a game method with its replacement and keeps the state returned by RedirectCalls,
    /// because Revert has to hand that same state back to restore the original.
    /// </summary>
    private class Redirection
    {
      public RedirectCallsState state;
      public MethodInfo original;
      public MethodInfo detour;

      /// <summary>
      /// The returned state is stored on the record, so Revert works only on a record that went
      /// through Redirect first.
      /// </summary>
      public void Redirect()
      {
        this.state = RedirectionHelper.RedirectCalls(original, detour);
      }

      public void Revert()
      {
        RedirectionHelper.RevertRedirect(original, state);
      }
    }
    
    /// <summary>
    /// One record per SimulationStep overload, named by parameter count. Null means that overload
    /// is not redirected right now, and Intitialize uses this to avoid redirecting twice.
    /// </summary>
    private static Redirection customSimulationStep_6 = null;
    private static Redirection customSimulationStep_3 = null;

    /// <summary>
    /// Gate for the enabled setter: while it is false, changing enabled only stores the value and
    /// nothing is installed or reverted.
    /// </summary>
    public static bool activated = false;

    /// <summary>
    /// Assigning the current value does nothing. A change calls Intitialize only when activated is
    /// true; for example, enabled = true while activated is false leaves _detoured false until
    /// Intitialize is called directly.
    /// </summary>
    public static bool enabled
    {
      get { return _enabled; }
      set
      {
        if (_enabled != value)
        {
          _enabled = value;
          if (CustomCarAI.activated) CustomCarAI.Intitialize();
        }
      }
    }

    /// <summary>
    /// Brings the redirections in line with _enabled. Enabled but not detoured creates a record for
    /// each overload whose record is null; disabled but detoured reverts both and clears them. Any
    /// other combination falls through with no effect, so calling it again is harmless.
    /// </summary>
    public static void Intitialize()
    {
      if (_enabled && !_detoured)
      {
        if (customSimulationStep_6 == null)
        {
          Redirection redirection = new Redirection();
          // The parameter type arrays must match the overloads exactly, with ref parameters built
          // by MakeByRefType, or GetMethod finds no method. The same array on both sides picks the
          // matching override in CarAIDetour.
          redirection.original = typeof(CarAI).GetMethod("SimulationStep", new Type[] { typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(Vehicle.Frame).MakeByRefType(), typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(int) });
          redirection.detour = typeof(CarAIDetour).GetMethod("SimulationStep", new Type[] { typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(Vehicle.Frame).MakeByRefType(), typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(int) });
          redirection.Redirect();
          customSimulationStep_6 = redirection;
          // _detoured is set after each overload, so it becomes true even when only one of the two
          // records had been null.
          _detoured = true;
        }
        if (customSimulationStep_3 == null)
        {
          Redirection redirection = new Redirection();
          redirection.original = typeof(CarAI).GetMethod("SimulationStep", new Type[] { typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(Vector3) });
          redirection.detour = typeof(CarAIDetour).GetMethod("SimulationStep", new Type[] { typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(Vector3) });
          redirection.Redirect();
          customSimulationStep_3 = redirection;
          _detoured = true;
        }
        // The early return keeps the revert branch below from also running in the same call.
        return;
      }
      if (!_enabled && _detoured)
      {
        // Both records are dereferenced here, which relies on the enabled branch having created
        // them together before _detoured became true.
        customSimulationStep_6.Revert();
        customSimulationStep_3.Revert();
        customSimulationStep_6 = null;
        customSimulationStep_3 = null;
        _detoured = false;
      }
    }

    /// <summary>
    /// Unlike Intitialize, this also clears enabled and activated, so after it a later enabled =
    /// true stores the value but installs nothing until activated is set again. Each overload is
    /// reverted only if its record exists and the redirections are marked installed.
    /// </summary>
    public static void Restore()
    {
      if (customSimulationStep_6 != null && _detoured)
      {
        customSimulationStep_6.Revert();
      }
      if (customSimulationStep_3 != null && _detoured)
      {
        customSimulationStep_3.Revert();
        _detoured = false;
      }
      customSimulationStep_6 = null;
      customSimulationStep_3 = null;
      _detoured = false;
      _enabled = false;
      activated = false;
    }


    /// <summary>
    /// Supplies the replacement bodies; it subclasses CarAI so the overrides share CarAI's
    /// signatures and can call its instance members such as UpdatePathTargetPositions, TrySpawn and
    /// ArriveAtDestination.
    /// </summary>
    internal class CarAIDetour : CarAI
    {
      /// <summary>
      /// Moves one vehicle, which may be a trailer following leaderID, by one simulation step. The
      /// leader's Flags2 pick blown, floating or driven movement. Driven movement applies half a
      /// step with the old velocity, refreshes the four target positions, caps the speed by the
      /// braking distance to each target and by nearby vehicles, then applies half a step with the
      /// new velocity before passing the frame to VehicleAI.SimulationStep.
      /// </summary>
      public override void SimulationStep(ushort vehicleID, ref Vehicle vehicleData, ref Vehicle.Frame frameData, ushort leaderID, ref Vehicle leaderData, int lodPhysics)
      {
        PathUnit.Position pathPos;
        bool invalidPath;
        // The instance name and OnDrive are computed once and reused below for the path update,
        // the congestion check, the arrival handling and the underground and inside-building
        // flags.
        string VehicleInstanceName = CustomLogic.GetVehicleInstanceName(vehicleID);
        bool OnDrive = CustomLogic.IsOnDrive(VehicleInstanceName);
        if ((leaderData.m_flags2 & Vehicle.Flags2.Blown) != Vehicle.Flags2.None)
        {
          CustomSimulationStepBlown(vehicleID, ref vehicleData, ref frameData, leaderID, ref leaderData, lodPhysics);
        }
        else if ((leaderData.m_flags2 & Vehicle.Flags2.Floating) != Vehicle.Flags2.None)
        {
          CustomSimulationStepFloating(vehicleID, ref vehicleData, ref frameData, leaderID, ref leaderData, lodPhysics);
        }
        else
        {
          //現在のフレーム数
          uint currentFrame = SimulationManager.instance.m_currentFrameIndex;
          // First half of the position update, using last step's velocity. The second half near
          // the end uses the new velocity, so each step moves the vehicle by the mean of the two.
          frameData.m_position += frameData.m_velocity * 0.5f;
          frameData.m_swayPosition += frameData.m_swayVelocity * CustomLogic.SwayModeration();
          float acceleration = m_info.m_acceleration;
          float braking = m_info.m_braking;
          // Emergency2 vehicles double the prefab values. In every other case both values are
          // overwritten by CustomLogic.GetCustomAB, so the prefab values read just above are not
          // used.
          if ((vehicleData.m_flags & Vehicle.Flags.Emergency2) != Vehicle.Flags.None)
          {
            acceleration *= 2f;
            braking *= 2f;
          }
          else
          {
            //設定に基づいた値を取り出す。
            CustomLogic.GetCustomAB(ref vehicleData, out acceleration, out braking, VehicleInstanceName);
          }
          float magnitude = frameData.m_velocity.magnitude;
          Vector3 vector = (Vector3)vehicleData.m_targetPos0 - frameData.m_position;
          float targetSqrDistance = vector.sqrMagnitude;
          // maxDistance is how far ahead targets are planned: speed after one step of
          // acceleration, times a factor that grows with that speed over braking, plus half the
          // vehicle length. Example: magnitude 10, acceleration 2, braking 4, length 4 gives 12 ×
          // (0.5 + 0.5 × 12 / 4) + 2 = 26.
          float maxDistance = (magnitude + acceleration) * (0.5f + 0.5f * (magnitude + acceleration) / braking) + m_info.m_generatedInfo.m_size.z * 0.5f;
          // lookAhead is the shortest allowed distance to the first target, never below 5; in the
          // example above it is 12.
          float lookAhead = Mathf.Max(magnitude + acceleration, 5f);
          // At the coarsest detail level, in each 16-frame window only vehicles whose ID mod 4
          // equals (currentFrame >> 4) & 3 get a doubled look-ahead. Example: frame 32 gives 2, so
          // IDs 2, 6, 10 and so on.
          if (lodPhysics >= 2 && (long)(ulong)(currentFrame >> 4 & 3U) == (long)((ulong)vehicleID & 3UL))
          {
            lookAhead *= 2f;
          }
          // Remaining planning distance past the first target is split into three gaps for targets
          // 1 to 3, at least 1 each. Continuing the example, (26 − 12) / 3 ≈ 4.67, so
          // minSqrDistanceB ≈ 21.8.
          float stepDistance = Mathf.Max((maxDistance - lookAhead) / 3f, 1f);
          float minSqrDistanceA = lookAhead * lookAhead;
          float minSqrDistanceB = stepDistance * stepDistance;
          int refIndex = 0;
          bool ignorePosition = false;
          // Targets are refreshed only when target 0 is nearer than lookAhead or target 3 carries
          // a near-zero speed, and only while the leader neither waits for a path nor is stopped.
          if (targetSqrDistance < minSqrDistanceA || vehicleData.m_targetPos3.w < 0.01f)
          {
            if ((leaderData.m_flags & (Vehicle.Flags.WaitingPath | Vehicle.Flags.Stopped)) == Vehicle.Flags.None)
            {
              if (leaderData.m_path != 0U)
              {
                if (OnDrive)
                {
                  bool posExist;
                  // On-drive vehicles use the custom path walker. When it reports that no position
                  // exists, the step ends at once, leaving frameData with only the first half-step
                  // applied.
                  CustomUpdatePathTargetPositions4Drive(vehicleID, ref vehicleData, frameData.m_position, ref refIndex, 4, minSqrDistanceA, minSqrDistanceB, out posExist);
                  if (posExist == false)
                  {
                    return;
                  }
                }
                else
                {
                  // After the game's own target update, a leader that is no longer spawned has its
                  // frame reset to the stored frame0 and the step ends without further movement.
                  this.UpdatePathTargetPositions(vehicleID, ref vehicleData, frameData.m_position, ref refIndex, 4, minSqrDistanceA, minSqrDistanceB);
                  if ((leaderData.m_flags & Vehicle.Flags.Spawned) == Vehicle.Flags.None)
                  {
                    frameData = vehicleData.m_frame0;
                    return;
                  }
                }
              }
              if ((leaderData.m_flags & Vehicle.Flags.WaitingPath) == Vehicle.Flags.None)
              {
                // Building targets fill the slots not yet set by the path: slot 0 is measured from
                // the vehicle with minSqrDistanceA, later slots from the previous target with
                // minSqrDistanceB. The loop stops as soon as a call adds nothing. Starting at slot
                // 0 sets ignorePosition, which later allows arrival.
                while (refIndex < 4)
                {
                  float maxDistanceSqr;
                  Vector3 refPos;
                  if (refIndex == 0)
                  {
                    maxDistanceSqr = minSqrDistanceA;
                    refPos = frameData.m_position;
                    ignorePosition = true;
                  }
                  else
                  {
                    maxDistanceSqr = minSqrDistanceB;
                    refPos = (Vector3)vehicleData.GetTargetPos(refIndex - 1);
                  }
                  int previousIndex = refIndex;
                  this.UpdateBuildingTargetPositions(vehicleID, ref vehicleData, refPos, leaderID, ref leaderData, ref refIndex, maxDistanceSqr);
                  if (refIndex == previousIndex)
                  {
                    break;
                  }
                }
                // Unfilled slots are padded with the last written target so all four hold
                // positions. Example: refIndex 2 copies target 1 into slots 2 and 3. With refIndex
                // 0 the old targets stay as they were.
                if (refIndex != 0)
                {
                  Vector4 targetPos4 = vehicleData.GetTargetPos(refIndex - 1);
                  while (refIndex < 4)
                  {
                    vehicleData.SetTargetPos(refIndex++, targetPos4);
                  }
                }
              }
              // Target 0 may have moved, so the offset and its squared length are recomputed for
              // the steering below.
              vector = (Vector3)vehicleData.m_targetPos0 - frameData.m_position;
              targetSqrDistance = vector.sqrMagnitude;
            }
          }
          // Traffic bookkeeping for the leader's current path position. m_pathPositionIndex >> 1
          // is the position within the path unit; 255 means no position chosen yet and is read as
          // 0.
          if (leaderData.m_path != 0U && (leaderData.m_flags & Vehicle.Flags.WaitingPath) == Vehicle.Flags.None)
          {
            NetManager netManager = Singleton<NetManager>.instance;
            byte pathPositionIndex = leaderData.m_pathPositionIndex;
            byte lastPathOffset = leaderData.m_lastPathOffset;
            if (pathPositionIndex == 255)
            {
              pathPositionIndex = 0;
            }
            // totalLength is the chain length from CalculateTotalLength plus 1. It is both the
            // reserved lane space and, scaled, the traffic added to the segment; for chain length
            // 10, AddTraffic gets round(11 × 2.5) = 28.
            float totalLength = 1f + leaderData.CalculateTotalLength(leaderID);
            PathManager pathMgr2 = Singleton<PathManager>.instance;
            if (pathMgr2.m_pathUnits.m_buffer[(int)((UIntPtr)leaderData.m_path)].GetPosition((int)(pathPositionIndex >> 1), out pathPos))
            {
              // Standing on a flooded segment where the terrain reports water turns the leader
              // Floating, so later steps go to CustomSimulationStepFloating.
              if ((netManager.m_segments.m_buffer[(int)pathPos.m_segment].m_flags & NetSegment.Flags.Flooded) != NetSegment.Flags.None && Singleton<TerrainManager>.instance.HasWater(VectorUtils.XZ(frameData.m_position)))
              {
                leaderData.m_flags2 |= Vehicle.Flags2.Floating;
              }
              netManager.m_segments.m_buffer[(int)pathPos.m_segment].AddTraffic(Mathf.RoundToInt(totalLength * 2.5f));
              bool reserved = false;
              // The current lane is considered while the index is even or no offset has been taken
              // on it. Its space is reserved only if the vehicle is at least braking distance
              // minus 1 away from the lane point at m_offset / 255; otherwise the next path
              // position's lane is reserved.
              if ((pathPositionIndex & 1) == 0 || lastPathOffset == 0)
              {
                uint laneID = PathManager.GetLaneID(pathPos);
                if (laneID != 0u)
                {
                  Vector3 lanePosition = netManager.m_lanes.m_buffer[(int)((UIntPtr)laneID)].CalculatePosition((float)pathPos.m_offset * 0.003921569f);
                  // Braking distance is v² / (2 × braking) plus half the length. Example: speed
                  // 10, braking 4, length 4 gives 12.5 + 2 = 14.5, so reserving the current lane
                  // needs a distance of at least 13.5.
                  float brakingDistance = 0.5f * magnitude * magnitude / braking + m_info.m_generatedInfo.m_size.z * 0.5f;
                  if (Vector3.Distance(frameData.m_position, lanePosition) >= brakingDistance - 1f)
                  {
                    netManager.m_lanes.m_buffer[(int)((UIntPtr)laneID)].ReserveSpace(totalLength);
                    reserved = true;
                  }
                }
              }
              if (!reserved && pathMgr2.m_pathUnits.m_buffer[(int)((UIntPtr)leaderData.m_path)].GetNextPosition((int)(pathPositionIndex >> 1), out pathPos))
              {
                uint laneID2 = PathManager.GetLaneID(pathPos);
                if (laneID2 != 0u)
                {
                  netManager.m_lanes.m_buffer[(int)((UIntPtr)laneID2)].ReserveSpace(totalLength);
                }
              }
            }
            // Each leader runs this check once every 256 frames, in the 16-frame window where
            // (currentFrame >> 4) & 15 equals leaderID % 16; on-drive vehicles skip it. Up to five
            // upcoming positions are tried: a lane without room for totalLength moves on, any
            // other result ends the search, and five full lanes set Congestion.
            if ((currentFrame >> 4 & 15u) == leaderID % 16 && !OnDrive)
            {
              bool found = false;
              uint unitID = leaderData.m_path;
              int positionIndex = (int)(pathPositionIndex >> 1);
              for (int i = 0; i < 5; i++)
              {
                if (PathUnit.GetNextPosition(ref unitID, ref positionIndex, out pathPos, out invalidPath))
                {
                  uint laneID3 = PathManager.GetLaneID(pathPos);
                  if (laneID3 != 0u && !netManager.m_lanes.m_buffer[(int)((UIntPtr)laneID3)].CheckSpace(totalLength))
                  {
                    continue;
                  }
                }
                // The search also stops when GetNextPosition fails, and only then can invalidPath
                // trigger InvalidPath for the chain.
                if (invalidPath)
                {
                  this.InvalidPath(vehicleID, ref vehicleData, leaderID, ref leaderData);
                }
                found = true;
                break;
              }
              if (!found)
              {
                leaderData.m_flags |= Vehicle.Flags.Congestion;
              }
            }
          }
          float maxSpeed;
          // A stopped leader aims for zero speed; otherwise the start value is the speed stored in
          // target 0's w component, which later caps can only lower.
          if ((leaderData.m_flags & Vehicle.Flags.Stopped) != Vehicle.Flags.None)
          {
            maxSpeed = 0f;
          }
          else
          {
            maxSpeed = vehicleData.m_targetPos0.w;
            if ((leaderData.m_flags & Vehicle.Flags.DummyTraffic) == Vehicle.Flags.None)
            {
              VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
              // Flow statistics: each non-dummy vehicle adds its speed as a percentage of target
              // 0's speed, and 100 to the maximum, so the two totals give an average. Example:
              // speed 6 with w 8 adds 75 and 100.
              float trafficFlow = magnitude * 100f / Mathf.Max(1f, vehicleData.m_targetPos0.w);
              vehicleManager.m_totalTrafficFlow += (uint)Mathf.RoundToInt(trafficFlow);
              vehicleManager.m_maxTrafficFlow += 100u;
            }
          }
          // The target offset and velocity are turned into the vehicle's local frame, where +z is
          // forward and x sideways; the reverse and steering tests below depend on that.
          Quaternion rotation = Quaternion.Inverse(frameData.m_rotation);
          vector = rotation * vector;
          Vector3 localVelocity = rotation * frameData.m_velocity;
          Vector3 direction = Vector3.forward;
          Vector3 velocity = Vector3.zero;
          Vector3 collisionPush = Vector3.zero;
          float speed = 0f;
          float steerAngle = 0f;
          bool blocked = false;
          float distance = 0f;
          // Steering and speed are worked out only when target 0 is more than 1 unit away;
          // otherwise the car may arrive or is eased onto the target further down.
          if (targetSqrDistance > 1f)
          {
            direction = VectorUtils.NormalizeXZ(vector, out distance);
            if (distance > 1f)
            {
              Vector3 target = vector;
              // The steering aim is shortened to max(speed, 2) units when target 0 is farther than
              // that, so the car turns toward a nearby point on the line to it.
              lookAhead = Mathf.Max(magnitude, 2f);
              minSqrDistanceA = lookAhead * lookAhead;
              if (targetSqrDistance > minSqrDistanceA)
              {
                target *= lookAhead / Mathf.Sqrt(targetSqrDistance);
              }
              bool reverse = false;
              // An aim that is more sideways than forward gets z set to |x| (at least 1), which
              // gives a 45 degree heading toward that side; a negative z also marks reversing.
              // Example: aim (3, 0, −2) becomes (3, 0, 3) with reverse true.
              if (target.z < Mathf.Abs(target.x))
              {
                if (target.z < 0f)
                {
                  reverse = true;
                }
                float absX = Mathf.Abs(target.x);
                if (absX < 1f)
                {
                  target.x = Mathf.Sign(target.x);
                  if (target.x == 0f)
                  {
                    target.x = 1f;
                  }
                  absX = 1f;
                }
                target.z = absX;
              }
              float targetLength;
              direction = VectorUtils.NormalizeXZ(target, out targetLength);
              distance = Mathf.Min(distance, targetLength);
              // The curve value grows from 0 when straight ahead to π/2 at a right angle and is
              // divided by the distance when that exceeds 1, so the same turn over a shorter
              // distance yields a larger value for CalculateTargetSpeed.
              float curve = 1.57079637f * (1f - direction.z);
              if (distance > 1f)
              {
                curve /= distance;
              }
              float totalDistance = distance;
              // When target 0 carries almost no speed, the stored value is replaced by the
              // curve-based speed and the end speed for the first distance is the lower of targets
              // 0 and 1; otherwise both caps apply on top of the stored speed with target 1's
              // speed.
              if (vehicleData.m_targetPos0.w < 0.1f)
              {
                maxSpeed = CustomLogic.CalculateTargetSpeed(vehicleID, ref vehicleData, 1000f, curve);
                maxSpeed = Mathf.Min(maxSpeed, CustomCalculateMaxSpeed(totalDistance, Mathf.Min(vehicleData.m_targetPos0.w, vehicleData.m_targetPos1.w), braking * 0.9f));
              }
              else
              {
                maxSpeed = Mathf.Min(maxSpeed, CustomLogic.CalculateTargetSpeed(vehicleID, ref vehicleData, 1000f, curve));
                maxSpeed = Mathf.Min(maxSpeed, CustomCalculateMaxSpeed(totalDistance, vehicleData.m_targetPos1.w, braking * 0.9f));
              }
              // Each later target adds a cap: the speed from which 90% braking can still slow to
              // that target's speed over the summed XZ distance. The final cap stops the car at
              // target 3, less half the length when target 3's speed is near zero.
              totalDistance += VectorUtils.LengthXZ((Vector3)(vehicleData.m_targetPos1 - vehicleData.m_targetPos0));
              maxSpeed = Mathf.Min(maxSpeed, CustomCalculateMaxSpeed(totalDistance, vehicleData.m_targetPos2.w, braking * 0.9f));
              totalDistance += VectorUtils.LengthXZ((Vector3)(vehicleData.m_targetPos2 - vehicleData.m_targetPos1));
              maxSpeed = Mathf.Min(maxSpeed, CustomCalculateMaxSpeed(totalDistance, vehicleData.m_targetPos3.w, braking * 0.9f));
              totalDistance += VectorUtils.LengthXZ((Vector3)(vehicleData.m_targetPos3 - vehicleData.m_targetPos2));
              if (vehicleData.m_targetPos3.w < 0.01f)
              {
                totalDistance = Mathf.Max(0f, totalDistance - m_info.m_generatedInfo.m_size.z * 0.5f);
              }
              maxSpeed = Mathf.Min(maxSpeed, CustomCalculateMaxSpeed(totalDistance, 0f, braking * 0.9f));
              // CheckOtherVehicles may lower maxSpeed, set blocked and add a collision push;
              // CustomDisableCollisionCheck can skip it entirely.
              if (!CustomDisableCollisionCheck(leaderID, ref leaderData))
              {
                CarAI.CheckOtherVehicles(vehicleID, ref vehicleData, ref frameData, ref maxSpeed, ref blocked, ref collisionPush, maxDistance, braking * 0.9f, lodPhysics);
              }
              if (reverse)
              {
                maxSpeed = -maxSpeed;
              }
              // Speed moves toward maxSpeed by a limited step. Slowing uses max(acceleration,
              // min(braking, speed)); example: speed 10, acceleration 2, braking 4, maxSpeed 3
              // gives step 4 and a new speed of 6. Speeding up adds acceleration, since
              // min(braking, −speed) is never positive.
              if (maxSpeed < magnitude)
              {
                float deceleration = Mathf.Max(acceleration, Mathf.Min(braking, magnitude));
                speed = Mathf.Max(maxSpeed, magnitude - deceleration);
              }
              else
              {
                float speedGain = Mathf.Max(acceleration, Mathf.Min(braking, -magnitude));
                speed = Mathf.Min(maxSpeed, magnitude + speedGain);
              }
            }
          }
          else if (magnitude < 0.1f & ignorePosition)
          {
            // Within 1 unit of target 0, almost stopped, with slot 0 set from a building this
            // step: if ArriveAtDestination agrees, non-drive leaders unspawn and the step ends,
            // with the frame reset to frame0 when this vehicle is the leader.
            if (this.ArriveAtDestination(leaderID, ref leaderData))
            {
              if (!OnDrive)
              {
                leaderData.Unspawn(leaderID);
              }
              if (leaderID == vehicleID)
              {
                frameData = leaderData.m_frame0;
              }
              return;
            }
          }
          // A leader that is allowed to move but capped below 0.1 counts as blocked.
          // m_blockCounter rises by one per blocked step up to 255 and is zeroed by any unblocked
          // step; the three-argument step compares it with a release limit.
          if ((leaderData.m_flags & Vehicle.Flags.Stopped) == Vehicle.Flags.None && maxSpeed < 0.1f)
          {
            blocked = true;
          }
          if (blocked)
          {
            vehicleData.m_blockCounter = (byte)(Mathf.Min((int)(vehicleData.m_blockCounter + 1), 255));
          }
          else
          {
            vehicleData.m_blockCounter = 0;
          }

          // Past 1 unit, velocity follows the chosen direction with a steer angle from its
          // sideways part, signed by travel direction. Closer than that, speed is reported as 0
          // and the local velocity is pulled toward half the offset, at most by braking.
          if (distance > 1f)
          {
            steerAngle = Mathf.Asin(direction.x) * Mathf.Sign(speed);
            velocity = direction * speed;
          }
          else
          {
            speed = 0f;
            Vector3 correction = Vector3.ClampMagnitude(vector * 0.5f - localVelocity, braking);
            velocity = localVelocity + correction;
          }
          // Blink flips every 16 frames; adding leaderID gives the cars of one chain the same
          // phase and spreads different chains apart.
          bool blink = ((currentFrame + leaderID & 16u) != 0u);
          Vector3 velocityDelta = velocity - localVelocity;
          Vector3 worldVelocity = frameData.m_rotation * velocity;
          frameData.m_velocity = worldVelocity + collisionPush;
          frameData.m_position += frameData.m_velocity * 0.5f;
          // Sway acts as a damped spring driven by the change in local velocity: m_dampers scales
          // down the old sway velocity and m_springs pulls the sway position back.
          frameData.m_swayVelocity = frameData.m_swayVelocity * (1f - this.m_info.m_dampers) - velocityDelta * (1f - this.m_info.m_springs) - frameData.m_swayPosition * this.m_info.m_springs;
          frameData.m_swayPosition += frameData.m_swayVelocity * 0.5f;
          frameData.m_steerAngle = steerAngle;
          frameData.m_travelDistance += velocity.z;
          // Light channel x is always 5 and y goes to 5 when forward speed drops by more than 0.1.
          // Channels z and w blink with a negative or positive steer angle beyond 0.1.
          frameData.m_lightIntensity.x = 5f;
          frameData.m_lightIntensity.y = ((velocityDelta.z < -0.1f) ? 5f : 0.5f);
          frameData.m_lightIntensity.z = ((steerAngle < -0.1f && blink) ? 5f : 0f);
          frameData.m_lightIntensity.w = ((steerAngle > 0.1f && blink) ? 5f : 0f);
          frameData.m_underground = ((vehicleData.m_flags & Vehicle.Flags.Underground) != Vehicle.Flags.None);
          // On-drive vehicles are always marked above ground and outside buildings for this frame,
          // whatever their flags say.
          if (OnDrive)
          {
            frameData.m_underground = false;
            frameData.m_insideBuilding = false;
          }
          frameData.m_transition = ((vehicleData.m_flags & Vehicle.Flags.Transition) != Vehicle.Flags.None);
          // A parking car that has reached a building-set target turns to face from target 0
          // toward target 1. Otherwise it faces along its velocity, or against it when reversing;
          // speeds within ±0.1 keep the current rotation.
          if ((vehicleData.m_flags & Vehicle.Flags.Parking) != Vehicle.Flags.None && distance <= 1f && ignorePosition)
          {
            Vector3 parkingDirection = vehicleData.m_targetPos1 - vehicleData.m_targetPos0;
            if (parkingDirection.sqrMagnitude > 0.01f)
            {
              frameData.m_rotation = Quaternion.LookRotation(parkingDirection);
            }
          }
          else if (speed > 0.1f)
          {
            if (worldVelocity.sqrMagnitude > 0.01f)
            {
              frameData.m_rotation = Quaternion.LookRotation(worldVelocity);
            }
          }
          else if (speed < -0.1f && worldVelocity.sqrMagnitude > 0.01f)
          {
            frameData.m_rotation = Quaternion.LookRotation(-worldVelocity);
          }
          // VehicleAI's shared instance gets the finished frame last, after every frame field
          // above has been set.
          Singleton<VehicleAI>.instance.SimulationStep(vehicleID, ref vehicleData, ref frameData, leaderID, ref leaderData, lodPhysics);
        }
      }
      
      /// <summary>
      /// Per-vehicle entry point. It applies a finished path-find, retries spawning, chooses a
      /// physics detail level, steps the vehicle as its own leader and then each trailer, and
      /// finally may release the vehicle.
      /// </summary>
      public override void SimulationStep(ushort vehicleID, ref Vehicle data, Vector3 physicsLodRefPos)
      {
        bool isOnDrive = CustomLogic.IsOnDrive(CustomLogic.GetVehicleInstanceName(vehicleID));
        if ((data.m_flags & Vehicle.Flags.WaitingPath) != Vehicle.Flags.None)
        {
          // The path unit's find flags decide the outcome. One bit means success: index 255 (no
          // position yet), flags cleared, PathfindSuccess and TrySpawn. Another bit means failure:
          // the path is released and zeroed, PathfindFailure runs and the step ends. With neither
          // bit the vehicle keeps waiting but is still simulated.
          byte pathFindFlags = Singleton<PathManager>.instance.m_pathUnits.m_buffer[(int)((UIntPtr)data.m_path)].m_pathFindFlags;
          if ((pathFindFlags & 4) != 0)
          {
            data.m_pathPositionIndex = byte.MaxValue;
            data.m_flags &= ~Vehicle.Flags.WaitingPath;
            data.m_flags &= ~Vehicle.Flags.Arriving;
            PathfindSuccess(vehicleID, ref data);
            this.TrySpawn(vehicleID, ref data);
          }
          else if ((pathFindFlags & 8) != 0)
          {
            data.m_flags &= ~Vehicle.Flags.WaitingPath;
            Singleton<PathManager>.instance.ReleasePath(data.m_path);
            data.m_path = 0U;
            PathfindFailure(vehicleID, ref data);
            return;
          }
        }
        else if ((data.m_flags & Vehicle.Flags.WaitingSpace) != Vehicle.Flags.None)
        {
          this.TrySpawn(vehicleID, ref data);
        }
        Vector3 lastFramePosition = data.GetLastFramePosition();
        int lodPhysics;
        // Detail level by squared distance: at least 1,210,000 (1,100 units) from physicsLodRefPos
        // gives 2; else at least 250,000 (500 units) from the simulation view gives 1; else 0.
        // Example: 800 units from the reference and 600 from the view gives 1.
        if ((double) Vector3.SqrMagnitude(physicsLodRefPos - lastFramePosition) >= 1210000.0)
          lodPhysics = 2;
        else if ((double) Vector3.SqrMagnitude(Singleton<SimulationManager>.instance.m_simulationView.m_position - lastFramePosition) >= 250000.0)
          lodPhysics = 1;
        else
          lodPhysics = 0;
        // The vehicle is passed as its own leader, so its own flags and path steer the driven
        // step.
        SimulationStep(vehicleID, ref data, vehicleID, ref data, lodPhysics);
        // Only the head of a chain walks its trailers, each run by its own AI with this vehicle as
        // leader. The next link is read before stepping, and after 16,384 links the walk logs an
        // invalid list and stops, which ends a looped chain.
        if ((int) data.m_leadingVehicle == 0 && (int) data.m_trailingVehicle != 0)
        {
          VehicleManager instance = Singleton<VehicleManager>.instance;
          ushort trailerID = data.m_trailingVehicle;
          int counter = 0;
          while (trailerID != (ushort) 0)
          {
            ushort trailingVehicle = instance.m_vehicles.m_buffer[(int) trailerID].m_trailingVehicle;
            instance.m_vehicles.m_buffer[(int) trailerID].Info.m_vehicleAI.SimulationStep(trailerID, ref instance.m_vehicles.m_buffer[(int) trailerID], vehicleID, ref data, lodPhysics);
            trailerID = trailingVehicle;
            if (++counter > 16384)
            {
              CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
              break;
            }
          }
        }
        // The release limit for m_blockCounter is 150 when the service has no private-service
        // index (−1) and 100 otherwise.
        int maxBlockCounter = ItemClass.GetPrivateServiceIndex(this.m_info.m_class.m_service) == -1 ? 150 : 100;
        // A vehicle that is neither spawned nor waiting and has no cargo parent is released at
        // once. Otherwise it is released when the block counter equals the limit exactly, which
        // the one-per-step counter reaches on its way up, and on-drive vehicles are never released
        // this way.
        if ((data.m_flags & (Vehicle.Flags.Spawned | Vehicle.Flags.WaitingPath | Vehicle.Flags.WaitingSpace)) == Vehicle.Flags.None && (int) data.m_cargoParent == 0)
        {
          Singleton<VehicleManager>.instance.ReleaseVehicle(vehicleID);
        }
        else
        {
          if (data.m_blockCounter != (byte) maxBlockCounter || isOnDrive)
            return;
          Singleton<VehicleManager>.instance.ReleaseVehicle(vehicleID);
        }
      }

      /// <summary>
      /// Moves a blown vehicle ballistically: gravity and drag while airborne with a tumbling
      /// rotation, and a stop on the ground that increases the block counter. It is static and
      /// reads no instance data.
      /// </summary>
      private static void CustomSimulationStepBlown(ushort vehicleID, ref Vehicle vehicleData, ref Vehicle.Frame frameData, ushort leaderID, ref Vehicle leaderData, int lodPhysics)
      {
        uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
        frameData.m_position += frameData.m_velocity * 0.5f;
        // The vertical speed drops by 2.4525 per step and every component is then damped by 1%;
        // the second half-step uses this updated velocity.
        frameData.m_velocity.y -= 4.905f * 0.5f;
        frameData.m_velocity *= 0.99f;
        frameData.m_position += frameData.m_velocity * 0.5f;
        // A position below the sampled terrain height is snapped onto it with velocity zeroed, so
        // the counter grows for every step spent grounded.
        float minHeight = Singleton<TerrainManager>.instance.SampleDetailHeight(frameData.m_position);
        if (minHeight > frameData.m_position.y)
        {
          frameData.m_velocity = Vector3.zero;
          frameData.m_position.y = minHeight;
          vehicleData.m_blockCounter = (byte) Mathf.Min((int) vehicleData.m_blockCounter + 1, (int) byte.MaxValue);
        }
        else
        {
          vehicleData.m_blockCounter = (byte) 0;
          frameData.m_travelDistance += 0.1f;
          // The Randomizer is seeded with vehicleID, so each vehicle draws the same rate and
          // phases every step and only the frame index moves the wobble. The rotation then moves
          // 20% of the way toward the drawn axis and angle.
          Randomizer r = new Randomizer((int) vehicleID);
          float time = (float) r.Int32(100, 1000) * 6.283185E-05f * (float) currentFrameIndex;
          Vector3 vector3 = new Vector3();
          vector3.x = Mathf.Sin((float) r.Int32(1000U) * 0.0062831854f + time);
          vector3.y = Mathf.Sin((float) r.Int32(1000U) * 0.0062831854f + time);
          vector3.z = Mathf.Sin((float) r.Int32(1000U) * 0.0062831854f + time);
          if ((double) vector3.sqrMagnitude > 0.00100000004749745)
          {
            Quaternion quaternion = Quaternion.AngleAxis((float) r.Int32(360U), vector3);
            frameData.m_rotation = Quaternion.Lerp(frameData.m_rotation, quaternion, 0.2f);
          }
        }
        // Same blink rule as the driven step, but both side channels flash together;
        // surface-related flags are cleared on the leader.
        bool flag = (uint) ((int) currentFrameIndex + (int) leaderID & 16) > 0U;
        leaderData.m_flags &= ~(Vehicle.Flags.OnGravel | Vehicle.Flags.Underground | Vehicle.Flags.Transition | Vehicle.Flags.InsideBuilding);
        frameData.m_swayVelocity = Vector3.zero;
        frameData.m_swayPosition = Vector3.zero;
        frameData.m_steerAngle = 0f;
        frameData.m_lightIntensity.x = 5f;
        frameData.m_lightIntensity.y = 5f;
        frameData.m_lightIntensity.z = flag ? 5f : 0.0f;
        frameData.m_lightIntensity.w = flag ? 5f : 0.0f;
        frameData.m_underground = false;
        frameData.m_transition = false;
      }

      /// <summary>
      /// Moves a vehicle floating on flood water: yaw-only rotation around the down axis, drift
      /// with the water current and sinking over time, or settling onto the terrain where the water
      /// is shallow.
      /// </summary>
      private void CustomSimulationStepFloating(ushort vehicleID, ref Vehicle vehicleData, ref Vehicle.Frame frameData, ushort leaderID, ref Vehicle leaderData, int lodPhysics)
      {
        uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
        Vector3 pos = frameData.m_rotation * Vector3.forward;
        frameData.m_position += frameData.m_velocity * 0.5f;
        frameData.m_swayPosition += frameData.m_swayVelocity * 0.5f;
        // The heading is taken from the forward vector in the XZ plane and advanced by half the
        // angular velocity before and after the update; 57.29578 converts radians to the degrees
        // AngleAxis expects.
        float angle = -Mathf.Atan2(pos.x, pos.z);
        angle += frameData.m_angleVelocity * 0.5f;
        frameData.m_rotation = Quaternion.AngleAxis(angle * 57.29578f, Vector3.down);
        // The counter rises on every floating step whatever happens; it also sets the sink depth
        // below and can lead to release in the three-argument step.
        vehicleData.m_blockCounter = (byte) Mathf.Min((int) vehicleData.m_blockCounter + 1, (int) byte.MaxValue);
        float waterHeight;
        float waterSurfaceHeight;
        Vector3 waterVelocity;
        Vector3 waterSurfaceVelocity;
        Singleton<TerrainManager>.instance.SampleWaterData(VectorUtils.XZ(frameData.m_position), out waterHeight, out waterSurfaceHeight, out waterVelocity, out waterSurfaceVelocity);
        // Water more than 1 deep: spin decays by 10% plus a random nudge between −0.1 and 0.1, and
        // velocity moves at most 1 toward 0.2666667 of the current. Height relaxes halfway toward
        // depth below the surface, depth = counter × 0.05 clamped to [1, water depth]; example:
        // counter 60 in 2-deep water gives depth 2.
        if ((double) waterSurfaceHeight - (double) waterHeight > 1.0)
        {
          frameData.m_angleVelocity = frameData.m_angleVelocity * 0.9f + (float) Singleton<SimulationManager>.instance.m_randomizer.Int32(-1000, 1000) * 0.0001f;
          waterVelocity *= 0.2666667f;
          frameData.m_velocity = Vector3.MoveTowards(frameData.m_velocity, waterVelocity, 1f);
          float depth = Mathf.Clamp((float) vehicleData.m_blockCounter * 0.05f, 1f, waterSurfaceHeight - waterHeight);
          frameData.m_velocity.y = frameData.m_velocity.y * 0.5f + (waterSurfaceHeight - depth - frameData.m_position.y) * 0.5f;
        }
        else
        {
          // Shallow water: spin stops, horizontal speed falls by up to 1 per step, and height
          // relaxes halfway toward the terrain sampled here.
          waterHeight = Singleton<TerrainManager>.instance.SampleDetailHeight(frameData.m_position);
          frameData.m_angleVelocity = 0.0f;
          frameData.m_velocity = Vector3.MoveTowards(frameData.m_velocity, Vector3.zero, 1f);
          frameData.m_velocity.y = frameData.m_velocity.y * 0.5f + (waterHeight - frameData.m_position.y) * 0.5f;
        }
        // Only the horizontal surface flow drives the sway, added at 20% to a spring that halves
        // both sway velocity and position each step.
        waterSurfaceVelocity.y = 0.0f;
        bool flag1 = (uint) ((int) currentFrameIndex + (int) leaderID & 16) > 0U;
        leaderData.m_flags &= ~(Vehicle.Flags.OnGravel | Vehicle.Flags.Underground | Vehicle.Flags.Transition | Vehicle.Flags.InsideBuilding);
        frameData.m_position += frameData.m_velocity * 0.5f;
        angle += frameData.m_angleVelocity * 0.5f;
        frameData.m_rotation = Quaternion.AngleAxis(angle * 57.29578f, Vector3.down);
        frameData.m_swayVelocity += waterSurfaceVelocity * 0.2f - frameData.m_swayVelocity * 0.5f - frameData.m_swayPosition * 0.5f;
        frameData.m_swayPosition += frameData.m_swayVelocity * 0.5f;
        frameData.m_steerAngle = 0.0f;
        frameData.m_travelDistance = frameData.m_travelDistance ;
        frameData.m_lightIntensity.x = 5f;
        frameData.m_lightIntensity.y = 5f;
        frameData.m_lightIntensity.z = flag1 ? 5f : 0.0f;
        frameData.m_lightIntensity.w = flag1 ? 5f : 0.0f;
        frameData.m_underground = false;
        frameData.m_transition = false;
      }

      /// <summary>
      /// Returns the speed from which braking at maxBraking still reaches targetSpeed within
      /// targetDistance: sqrt((b/2 + s)² + 2db) − b/2. Example: distance 20, target 0, braking 3.6
      /// gives sqrt(3.24 + 144) − 1.8 ≈ 10.33. At zero distance it returns targetSpeed; Max(0, …)
      /// keeps the root defined for negative distances.
      /// </summary>
      private static float CustomCalculateMaxSpeed(float targetDistance, float targetSpeed, float maxBraking)
      {
        float num = 0.5f * maxBraking;
        float num2 = num + targetSpeed;
        return Mathf.Sqrt(Mathf.Max(0f, num2 * num2 + 2f * targetDistance * maxBraking)) - num;
      }

      /// <summary>
      /// Collision checks are skipped only for an arriving vehicle whose target 3 lies beyond 8540
      /// in absolute x or z; every other vehicle is checked.
      /// </summary>
      private static bool CustomDisableCollisionCheck(ushort vehicleID, ref Vehicle vehicleData)
      {
        if ((vehicleData.m_flags & Vehicle.Flags.Arriving) != Vehicle.Flags.None)
        {
          float num = Mathf.Max(Mathf.Abs(vehicleData.m_targetPos3.x), Mathf.Abs(vehicleData.m_targetPos3.z));
          float num2 = 8640f;
          if (num > num2 - 100f)
          {
            return true;
          }
        }
        return false;
      }

      /// <summary>
      /// Fills target slots from index up to max for on-drive vehicles. It steps along the current
      /// lane, then builds a Bezier curve across each junction to the next lane, and writes a
      /// target when a sampled point is far enough from the last reference. The vehicle's stored
      /// path index, offset and flags change only while index is still 0 or less, so later slots do
      /// not advance the vehicle's own path state.
      /// </summary>
      private static void CustomUpdatePathTargetPositions4Drive(ushort vehicleID, ref Vehicle vehicleData, Vector3 refPos, ref int index, int max, float minSqrDistanceA, float minSqrDistanceB, out bool posExist)
      {
        PathManager pathManager = Singleton<PathManager>.instance;
        NetManager netManager = Singleton<NetManager>.instance;
        Vector4 targetPos = vehicleData.m_targetPos0;
        // w starts at 1000 as "no limit yet"; each sampled point lowers it to that point's speed,
        // and it is reset after each written target.
        targetPos.w = 1000f;
        float minSqrDistance = minSqrDistanceA;
        uint pathID = vehicleData.m_path;
        byte pathPositionIndex = vehicleData.m_pathPositionIndex;
        byte lastPathOffset = vehicleData.m_lastPathOffset;
        posExist = true;
        // Index 255 means the path was just found: start at position 0 and take the entry offset
        // nearest to target 0. If that fails, the path is dropped through CustomInvalidPath, which
        // releases it and unspawns the vehicle.
        if (pathPositionIndex == byte.MaxValue)
        {
          pathPositionIndex = 0;
          if (index <= 0)
          {
            vehicleData.m_pathPositionIndex = 0;
          }
          if (!Singleton<PathManager>.instance.m_pathUnits.m_buffer[(int)((UIntPtr)pathID)].CalculatePathPositionOffset((int)(pathPositionIndex >> 1), targetPos, out lastPathOffset))
          {
            Log.AppendText("Invalid #1");
            CustomInvalidPath(vehicleID, ref vehicleData, vehicleID, ref vehicleData);
            return;
          }
        }
        PathUnit.Position position;
        // A failed lookup is logged; posExist becomes false only when the returned segment is 0,
        // otherwise the walk goes on with the returned position.
        if (!pathManager.m_pathUnits.m_buffer[(int)((UIntPtr)pathID)].GetPosition((int)(pathPositionIndex >> 1), out position))
        {
          Log.AppendText("Invalid App #2: " + (vehicleData.m_pathPositionIndex >> 1) + " / " + position.m_lane + " / " + position.m_offset + " / " + position.m_segment + "/" + Singleton<NetManager>.instance.m_segments.m_buffer[(int)position.m_segment].m_flags);
          if (position.m_segment == 0)
          {
            posExist = false;
            return;
          }
        }
        NetInfo info = netManager.m_segments.m_buffer[(int)position.m_segment].Info;
        // A lane index past the segment's lane list also drops the path through CustomInvalidPath.
        if (info.m_lanes.Length <= (int)position.m_lane)
        {
          Log.AppendText("Invalid #3");
          CustomInvalidPath(vehicleID, ref vehicleData, vehicleID, ref vehicleData);
          return;
        }
        uint laneID = PathManager.GetLaneID(position);
        NetInfo.Lane lane = info.m_lanes[(int)position.m_lane];
        while (true)
        {
          // An even index means the current lane still has offsets to cover. The first pass tests
          // the point at the current offset unchanged; later passes move toward m_offset by 4 plus
          // the offsets needed to close the gap. Example: gap 7 on a 55-long lane gives 4 + ceil(7
          // × 256 / 56) = 36.
          if ((pathPositionIndex & 1) == 0)
          {
            if (lane.m_laneType != NetInfo.LaneType.CargoVehicle)
            {
              bool first = true;
              while (lastPathOffset != position.m_offset)
              {
                if (first)
                {
                  first = false;
                }
                else
                {
                  float distanceLeft = Mathf.Sqrt(minSqrDistance) - Vector3.Distance(targetPos, refPos);
                  int step;
                  if (distanceLeft < 0f)
                  {
                    step = 4;
                  }
                  else
                  {
                    step = 4 + Mathf.Max(0, Mathf.CeilToInt(distanceLeft * 256f / (netManager.m_lanes.m_buffer[(int)((UIntPtr)laneID)].m_length + 1f)));
                  }
                  if (lastPathOffset > position.m_offset)
                  {
                    lastPathOffset = (byte)Mathf.Max(lastPathOffset - step, (int)position.m_offset);
                  }
                  else if (lastPathOffset < position.m_offset)
                  {
                    lastPathOffset = (byte)Mathf.Min(lastPathOffset + step, (int)position.m_offset);
                  }
                }
                Vector3 segmentPos;
                Vector3 segmentDir;
                float segmentMaxSpeed;
                CustomCalculateSegmentPosition(vehicleID, ref vehicleData, position, laneID, lastPathOffset, out segmentPos, out segmentDir, out segmentMaxSpeed);
                targetPos.Set(segmentPos.x, segmentPos.y, segmentPos.z, Mathf.Min(targetPos.w, segmentMaxSpeed));
                Vector3 delta = segmentPos - refPos;
                if (delta.sqrMagnitude >= minSqrDistance)
                {
                  if (index <= 0)
                  {
                    vehicleData.m_lastPathOffset = lastPathOffset;
                  }
                  vehicleData.SetTargetPos(index++, targetPos);
                  minSqrDistance = minSqrDistanceB;
                  refPos = targetPos;
                  targetPos.w = 1000f;
                  if (index == max)
                  {
                    return;
                  }
                }
              }
            }
            // Once the lane's target offset is reached, the index turns odd to mark this lane as
            // used up, and the offset restarts at 0 for the next position.
            pathPositionIndex += 1;
            lastPathOffset = 0;
            if (index <= 0)
            {
              vehicleData.m_pathPositionIndex = pathPositionIndex;
              vehicleData.m_lastPathOffset = lastPathOffset;
            }
          }
          // The next position is the following index in this unit, or index 0 of the next unit; a
          // path with no further unit leaves the loop and writes the final target.
          int nextIndex = (int)(pathPositionIndex >> 1) + 1;
          uint nextPathID = pathID;
          if (nextIndex >= pathManager.m_pathUnits.m_buffer[(int)((UIntPtr)pathID)].m_positionCount)
          {
            nextIndex = 0;
            nextPathID = pathManager.m_pathUnits.m_buffer[(int)((UIntPtr)pathID)].m_nextPathUnit;
            if (nextPathID == 0U)
            {
              Log.AppendText("Block_17");
              break;
            }
          }
          PathUnit.Position nextPosition;
          if (!pathManager.m_pathUnits.m_buffer[(int)((UIntPtr)nextPathID)].GetPosition(nextIndex, out nextPosition))
          {
            // Same rule as for the current position: the vehicle is reported missing only when the
            // failed lookup returns segment 0.
            Log.AppendText("Block_19 App: " + (vehicleData.m_pathPositionIndex >> 1) + " / " + nextPosition.m_lane + " / " + nextPosition.m_offset + " / " + nextPosition.m_segment + "/" + Singleton<NetManager>.instance.m_segments.m_buffer[(int)nextPosition.m_segment].m_flags);
            if (nextPosition.m_segment == 0)
            {
              posExist = false;
              return;
            }
          }
          NetInfo nextInfo = netManager.m_segments.m_buffer[(int)nextPosition.m_segment].Info;
          if (nextInfo.m_lanes.Length <= (int)nextPosition.m_lane)
          {
            Log.AppendText("Block_20: " + index);
            CustomInvalidPath(vehicleID, ref vehicleData, vehicleID, ref vehicleData);
            return;
          }
          uint nextLaneID = PathManager.GetLaneID(nextPosition);
          NetInfo.Lane nextLane = nextInfo.m_lanes[(int)nextPosition.m_lane];
          // Leaving is cleared as soon as the next position is on a different segment from the
          // current one.
          if (nextPosition.m_segment != position.m_segment && vehicleID != 0)
          {
            vehicleData.m_flags &= ~Vehicle.Flags.Leaving;
          }
          byte nextOffset = 0;
          // Flying vehicles jump straight to the far end: offset 255 when the next position's
          // offset is under 128, else 0.
          if ((vehicleData.m_flags & Vehicle.Flags.Flying) != Vehicle.Flags.None)
          {
            nextOffset = (byte)((nextPosition.m_offset < 128) ? 255 : 0);
          }
          else if (laneID != nextLaneID && lane.m_laneType != NetInfo.LaneType.CargoVehicle)
          {
            PathUnit.CalculatePathPositionOffset(nextLaneID, targetPos, out nextOffset);
            Bezier3 bezier = default(Bezier3);
            Vector3 currentDir;
            float currentMaxSpeed;
            CustomCalculateSegmentPosition(vehicleID, ref vehicleData, position, laneID, position.m_offset, out bezier.a, out currentDir, out currentMaxSpeed);
            // True only when no offset has been taken on this lane and the vehicle is at the front
            // of its chain (the trailing end when Reversed). Only then the junction-aware overload
            // is used, which may return zero speed for lights, yield lanes or missing space.
            bool isLeader = lastPathOffset == 0;
            if (isLeader)
            {
              if ((vehicleData.m_flags & Vehicle.Flags.Reversed) != Vehicle.Flags.None)
              {
                isLeader = (vehicleData.m_trailingVehicle == 0);
              }
              else
              {
                isLeader = (vehicleData.m_leadingVehicle == 0);
              }
            }
            Vector3 nextDir;
            float nextMaxSpeed;
            if (isLeader)
            {
              PathUnit.Position followingPosition;
              if (!pathManager.m_pathUnits.m_buffer[(int)((UIntPtr)nextPathID)].GetNextPosition(nextIndex, out followingPosition))
              {
                Log.AppendText("GetNextPosition in UpdatePathTargetPositions (app): " + (vehicleData.m_pathPositionIndex >> 1) + " / " + followingPosition.m_lane + " / " + followingPosition.m_offset + " / " + followingPosition.m_segment + "/" + Singleton<NetManager>.instance.m_segments.m_buffer[(int)followingPosition.m_segment].m_flags);
                if (followingPosition.m_segment == 0)
                {
                  followingPosition = default(PathUnit.Position);
                }
              }
              CustomCalculateSegmentPosition(vehicleID, ref vehicleData, followingPosition, nextPosition, nextLaneID, nextOffset, position, laneID, position.m_offset, index, out bezier.d, out nextDir, out nextMaxSpeed);
            }
            else
            {
              CustomCalculateSegmentPosition(vehicleID, ref vehicleData, nextPosition, nextLaneID, nextOffset, out bezier.d, out nextDir, out nextMaxSpeed);
            }
            // A zero speed ahead or a flooded next segment fills all remaining slots with the
            // curve start at speed 0, so the car stops at the end of its lane.
            if (nextMaxSpeed < 0.01f || (netManager.m_segments.m_buffer[(int)nextPosition.m_segment].m_flags & NetSegment.Flags.Flooded) != NetSegment.Flags.None)
            {
              if (index <= 0)
              {
                vehicleData.m_lastPathOffset = lastPathOffset;
              }
              targetPos = (Vector4)bezier.a;
              targetPos.w = 0f;
              while (index < max)
              {
                vehicleData.SetTargetPos(index++, targetPos);
              }
              return;
            }
            // The two directions are turned to match the side from which each lane is left or
            // entered before CalculateMiddlePoints shapes the connecting curve.
            if (position.m_offset == 0)
            {
              currentDir = -currentDir;
            }
            if (nextOffset < nextPosition.m_offset)
            {
              nextDir = -nextDir;
            }
            currentDir.Normalize();
            nextDir.Normalize();
            float curveLength;
            NetSegment.CalculateMiddlePoints(bezier.a, currentDir, bezier.d, nextDir, true, true, out bezier.b, out bezier.c, out curveLength);
            if (curveLength > 1f)
            {
              // The node is the next segment's start or end node when the curve enters at offset 0
              // or 255; any other offset gives 0 and no node adjustment.
              ushort nodeID;
              if (nextOffset == 0)
              {
                nodeID = netManager.m_segments.m_buffer[(int)nextPosition.m_segment].m_startNode;
              }
              else if (nextOffset == 255)
              {
                nodeID = netManager.m_segments.m_buffer[(int)nextPosition.m_segment].m_endNode;
              }
              else
              {
                nodeID = 0;
              }
              // The curve factor rises with the dot product of the two directions and is divided
              // by the curve length. Example: dot 0 over length 20 gives about 0.0785.
              float curve = 1.57079637f * (1f + Vector3.Dot(currentDir, nextDir));
              if (curveLength > 1f)
              {
                curve /= curveLength;
              }
              nextMaxSpeed = Mathf.Min(nextMaxSpeed, CustomLogic.CalculateTargetSpeed(vehicleID, ref vehicleData, 1000f, curve));
              // Sampling along the curve uses steps of 8 plus the offsets needed to close the gap,
              // scaled by the curve length instead of the lane length.
              while (lastPathOffset < 255)
              {
                float distanceLeft = Mathf.Sqrt(minSqrDistance) - Vector3.Distance(targetPos, refPos);
                int step;
                if (distanceLeft < 0f)
                {
                  step = 8;
                }
                else
                {
                  step = 8 + Mathf.Max(0, Mathf.CeilToInt(distanceLeft * 256f / (curveLength + 1f)));
                }
                lastPathOffset = (byte)Mathf.Min((int)lastPathOffset + step, 255);
                Vector3 curvePos = bezier.Position((float)lastPathOffset * 0.003921569f);
                targetPos.Set(curvePos.x, curvePos.y, curvePos.z, Mathf.Min(targetPos.w, nextMaxSpeed));
                Vector3 delta = curvePos - refPos;
                if (delta.sqrMagnitude >= minSqrDistance)
                {
                  if (index <= 0)
                  {
                    vehicleData.m_lastPathOffset = lastPathOffset;
                  }
                  if (nodeID != 0)
                  {
                    // At a known node, CustomUpdateNodeTargetPos can cap the speed at 4 and lift
                    // the target over level-crossing tracks.
                    CustomUpdateNodeTargetPos(vehicleID, ref vehicleData, nodeID, ref netManager.m_nodes.m_buffer[(int)nodeID], ref targetPos, index);
                  }
                  vehicleData.SetTargetPos(index++, targetPos);
                  minSqrDistance = minSqrDistanceB;
                  refPos = targetPos;
                  targetPos.w = 1000f;
                  if (index == max)
                  {
                    return;
                  }
                }
              }
            }
          }
          else
          {
            // Staying on the same lane, or a cargo lane, only works out the entry offset on the
            // next position; no curve targets are made.
            PathUnit.CalculatePathPositionOffset(nextLaneID, targetPos, out nextOffset);
          }
          // Only while no slot has been written: moving into a new unit releases the consumed
          // first unit, and reaching the last or second-to-last position of the final unit marks
          // the vehicle Arriving.
          if (index <= 0)
          {
            if (nextIndex == 0)
            {
              Singleton<PathManager>.instance.ReleaseFirstUnit(ref vehicleData.m_path);
            }
            if (nextIndex >= pathManager.m_pathUnits.m_buffer[(int)((UIntPtr)nextPathID)].m_positionCount - 1 && pathManager.m_pathUnits.m_buffer[(int)((UIntPtr)nextPathID)].m_nextPathUnit == 0U && vehicleID != 0)
            {
              vehicleData.m_flags |= Vehicle.Flags.Arriving;
            }
          }
          pathID = nextPathID;
          pathPositionIndex = (byte)(nextIndex << 1);
          lastPathOffset = nextOffset;
          // The vehicle's path state moves to the next position, its surface flags come from the
          // next segment's m_setVehicleFlags, and LeftHandDrive follows the city's invertTraffic
          // setting.
          if (index <= 0)
          {
            vehicleData.m_pathPositionIndex = pathPositionIndex;
            vehicleData.m_lastPathOffset = lastPathOffset;
            vehicleData.m_flags = ((vehicleData.m_flags & ~(Vehicle.Flags.OnGravel | Vehicle.Flags.Underground | Vehicle.Flags.Transition)) | nextInfo.m_setVehicleFlags);
            if (Singleton<SimulationManager>.instance.m_metaData.m_invertTraffic == SimulationMetaData.MetaBool.True)
            {
              vehicleData.m_flags |= Vehicle.Flags.LeftHandDrive;
            }
            else
            {
              vehicleData.m_flags &= ~Vehicle.Flags.LeftHandDrive;
            }
          }
          position = nextPosition;
          laneID = nextLaneID;
          lane = nextLane;
        }
        // End of path: the path is released only while no slot has been written. Every write above
        // returns when index reaches max, so here index is still below max and the final target
        // with speed 1 fits.
        if (index <= 0)
        {
          Singleton<PathManager>.instance.ReleasePath(vehicleData.m_path);
          vehicleData.m_path = 0U;
        }
        targetPos.w = 1f;
        vehicleData.SetTargetPos(index++, targetPos);
      }

      /// <summary>
      /// Drops a vehicle's path: releases and zeroes it, then unspawns the vehicle. It does nothing
      /// for vehicle ID 0 or when no path is held.
      /// </summary>
      private static void CustomInvalidPath(ushort vehicleID, ref Vehicle vehicleData, ushort leaderID, ref Vehicle leaderData)
      {
        if (vehicleID != 0 && vehicleData.m_path != 0U)
        {
          Singleton<PathManager>.instance.ReleasePath(vehicleData.m_path);
          vehicleData.m_path = 0U;
          vehicleData.Unspawn(vehicleID);
        }
      }

      /// <summary>
      /// Gives the position and direction at offset / 255 along the lane. Speed comes from
      /// CustomLogic using the lane's speed limit and curve, or 1 and 0 when the lane index is out
      /// of range, then scaled by wetness and condition. Example: full wetness gives ×0.85, or ×0.7
      /// under snow rules without studded tires; full condition gives ×1.15.
      /// </summary>
      private static void CustomCalculateSegmentPosition(ushort vehicleID, ref Vehicle vehicleData, PathUnit.Position position, uint laneID, byte offset, out Vector3 pos, out Vector3 dir, out float maxSpeed)
      {
        NetManager instance = Singleton<NetManager>.instance;
        instance.m_lanes.m_buffer[(int) ((UIntPtr) laneID)].CalculatePositionAndDirection((float) offset * (1f / 255f), out pos, out dir);
        NetInfo info = instance.m_segments.m_buffer[(int) position.m_segment].Info;
        if (info.m_lanes != null && info.m_lanes.Length > (int) position.m_lane)
        {
          maxSpeed = CustomLogic.CalculateTargetSpeed(vehicleID, ref vehicleData, info.m_lanes[(int) position.m_lane].m_speedLimit, instance.m_lanes.m_buffer[(int) ((UIntPtr) laneID)].m_curve);
        }
        else
        {
          maxSpeed = CustomLogic.CalculateTargetSpeed(vehicleID, ref vehicleData, 1f, 0.0f);
        }
        if (instance.m_treatWetAsSnow)
        {
          DistrictManager districtManager = Singleton<DistrictManager>.instance;
          byte district = districtManager.GetDistrict(pos);
          // A district with the studded tires policy keeps the lighter wetness penalty under snow
          // rules and records that the policy took effect.
          if ((districtManager.m_districts.m_buffer[(int) district].m_cityPlanningPolicies & DistrictPolicies.CityPlanning.StuddedTires) != DistrictPolicies.CityPlanning.None)
          {
            maxSpeed *= (float) (1.0 - (double) instance.m_segments.m_buffer[(int) position.m_segment].m_wetness * 0.000588235317729414);
            districtManager.m_districts.m_buffer[(int) district].m_cityPlanningPoliciesEffect |= DistrictPolicies.CityPlanning.StuddedTires;
          }
          else
            maxSpeed *= (float) (1.0 - (double) instance.m_segments.m_buffer[(int) position.m_segment].m_wetness * 0.00117647063545883);
        }
        else
          maxSpeed *= (float) (1.0 - (double) instance.m_segments.m_buffer[(int) position.m_segment].m_wetness * 0.000588235317729414);
        maxSpeed *= (float) (1.0 + (double) instance.m_segments.m_buffer[(int) position.m_segment].m_condition * 0.000588235317729414);
      }

      /// <summary>
      /// Junction-aware variant: position is the lane being entered, prevPos the lane being left
      /// and nextPosition the one after. Stop rules are checked only when the vehicle can still
      /// brake before the previous lane's point and the node being entered is the node the previous
      /// lane ends at. Otherwise it matches the simpler overload.
      /// </summary>
      private static void CustomCalculateSegmentPosition(ushort vehicleID, ref Vehicle vehicleData, PathUnit.Position nextPosition, PathUnit.Position position, uint laneID, byte offset, PathUnit.Position prevPos, uint prevLaneID, byte prevOffset, int index, out Vector3 pos, out Vector3 dir, out float maxSpeed)
      {
        NetManager instance = Singleton<NetManager>.instance;
        instance.m_lanes.m_buffer[(int) ((UIntPtr) laneID)].CalculatePositionAndDirection((float) offset * (1f / 255f), out pos, out dir);
        float braking = vehicleData.Info.m_vehicleAI.m_info.m_braking;
        if ((vehicleData.m_flags & Vehicle.Flags.Emergency2) != Vehicle.Flags.None)
          braking *= 2f;
        Vehicle.Frame lastFrameData = vehicleData.GetLastFrameData();
        Vector3 frameData_position = lastFrameData.m_position;
        Vector3 lane_default_position = instance.m_lanes.m_buffer[(int) ((UIntPtr) prevLaneID)].CalculatePosition((float) prevOffset * (1f / 255f));
        float sqrVelocity = lastFrameData.m_velocity.sqrMagnitude;
        // Braking distance uses the last frame's speed and doubled braking for Emergency2.
        // Example: squared speed 64, braking 8, length 4 gives 4 + 2 = 6, so the stop rules apply
        // from 5 units away or more.
        float brakingDistance = (0.5f * sqrVelocity / braking) + vehicleData.Info.m_vehicleAI.m_info.m_generatedInfo.m_size.z * 0.5f;
        if ((double) Vector3.Distance(frameData_position, lane_default_position) >= (double) brakingDistance - 1.0)
        {
          Segment3 _locked;
          _locked.a = pos;
          ushort startNode1;
          ushort endNode;
          // Offset below the lane's target offset means travel toward higher offsets, so the lane
          // is entered from the segment's start node; otherwise from its end node.
          if (offset < position.m_offset)
          {
            _locked.b = pos + dir.normalized * vehicleData.Info.m_vehicleAI.m_info.m_generatedInfo.m_size.z;
            startNode1 = instance.m_segments.m_buffer[(int) position.m_segment].m_startNode;
            endNode = instance.m_segments.m_buffer[(int) position.m_segment].m_endNode;
          }
          else
          {
            _locked.b = pos - dir.normalized * vehicleData.Info.m_vehicleAI.m_info.m_generatedInfo.m_size.z;
            startNode1 = instance.m_segments.m_buffer[(int) position.m_segment].m_endNode;
            endNode = instance.m_segments.m_buffer[(int) position.m_segment].m_startNode;
          }
          ushort startNode2;
          // The previous lane ends at its start node when left at offset 0 and at its end node
          // otherwise.
          if (prevOffset == (byte) 0)
            startNode2 = instance.m_segments.m_buffer[(int)prevPos.m_segment].m_startNode;
          else
            startNode2 = instance.m_segments.m_buffer[(int)prevPos.m_segment].m_endNode;
          if ((int) startNode1 == (int) startNode2)
          {
            NetNode.Flags flags = instance.m_nodes.m_buffer[(int) startNode1].m_flags;
            NetLane.Flags flags2 = (NetLane.Flags) instance.m_lanes.m_buffer[(int) ((UIntPtr) prevLaneID)].m_flags;
            bool trafficLights = (flags & NetNode.Flags.TrafficLights) != NetNode.Flags.None;
            bool levelCrossing = (flags & NetNode.Flags.LevelCrossing) != NetNode.Flags.None;
            bool joinedJunction = (flags2 & NetLane.Flags.JoinedJunction) != NetLane.Flags.None;
            // A yield lane at a plain junction without lights or one-way entry makes a moving,
            // non-emergency vehicle stop; one that is already nearly stopped may go.
            if ((flags2 & (NetLane.Flags.YieldStart | NetLane.Flags.YieldEnd)) != NetLane.Flags.None && (flags & (NetNode.Flags.Junction | NetNode.Flags.TrafficLights | NetNode.Flags.OneWayIn)) == NetNode.Flags.Junction && (double) sqrVelocity > 0.00999999977648258 && (vehicleData.m_flags & Vehicle.Flags.Emergency2) == Vehicle.Flags.None)
            {
              maxSpeed = 0.0f;
              return;
            }
            // At junctions that do not have exactly two segments, a non-emergency vehicle needs
            // room for its chain plus 2 on the entered lane. Without it, it may go on only if that
            // lane is shorter than 30, its far node is not a plain junction or has two segments,
            // and the following lane has room.
            if ((flags & (NetNode.Flags.Junction | NetNode.Flags.OneWayOut | NetNode.Flags.OneWayIn)) == NetNode.Flags.Junction && (int) instance.m_nodes.m_buffer[(int) startNode1].CountSegments() != 2 && (vehicleData.m_flags & Vehicle.Flags.Emergency2) == Vehicle.Flags.None)
            {
              float length = vehicleData.CalculateTotalLength(vehicleID) + 2f;
              if (!instance.m_lanes.m_buffer[(int) ((UIntPtr) laneID)].CheckSpace(length))
              {
                bool spaceAhead = false;
                if (nextPosition.m_segment != (ushort) 0 && (double) instance.m_lanes.m_buffer[(int) ((UIntPtr) laneID)].m_length < 30)
                {
                  if ((instance.m_nodes.m_buffer[(int) endNode].m_flags & (NetNode.Flags.Junction | NetNode.Flags.OneWayOut | NetNode.Flags.OneWayIn)) != NetNode.Flags.Junction || (int) instance.m_nodes.m_buffer[(int) endNode].CountSegments() == 2)
                  {
                    var laneID2 = PathManager.GetLaneID(nextPosition);
                    if (laneID2 != 0U)
                      spaceAhead = instance.m_lanes.m_buffer[(int) ((UIntPtr) laneID2)].CheckSpace(length);
                  }
                }
                if (!spaceAhead)
                {
                  maxSpeed = 0.0f;
                  return;
                }
              }
            }
            // Lights apply unless the lane is a joined junction without a level crossing. Phase is
            // (frame − node / 128) & 255, e.g. node 1000 gives offset 7. With no vehicles recorded
            // and phase at least 196 the light records vehicles; non-emergency vehicles stop on
            // Red, on GreenToRed from phase 30 and on RedToGreen before phase 60.
            if (trafficLights && (!joinedJunction || levelCrossing))
            {
              uint currentFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
              uint frameOffset = (uint) (((int) startNode2 << 8) / 32768);
              uint phase = currentFrame - frameOffset & (uint) byte.MaxValue;
              NetInfo info = instance.m_nodes.m_buffer[(int) startNode1].Info;
              RoadBaseAI.TrafficLightState vehicleLightState;
              RoadBaseAI.TrafficLightState pedestrianLightState;
              bool vehicles;
              bool pedestrians;
              RoadBaseAI.GetTrafficLightState(startNode2, ref instance.m_segments.m_buffer[(int) prevPos.m_segment], currentFrame - frameOffset, out vehicleLightState, out pedestrianLightState, out vehicles, out pedestrians);
              if (!vehicles && phase >= 196U)
              {
                vehicles = true;
                RoadBaseAI.SetTrafficLightState(startNode2, ref instance.m_segments.m_buffer[(int) prevPos.m_segment], currentFrame - frameOffset, vehicleLightState, pedestrianLightState, vehicles, pedestrians);
              }
              if ((vehicleData.m_flags & Vehicle.Flags.Emergency2) == Vehicle.Flags.None || info.m_class.m_service != ItemClass.Service.Road)
              {
                switch (vehicleLightState)
                {
                  case RoadBaseAI.TrafficLightState.GreenToRed:
                    if (phase >= 30U)
                    {
                      maxSpeed = 0.0f;
                      return;
                    }
                    break;
                  case RoadBaseAI.TrafficLightState.RedToGreen:
                    if (phase < 60U)
                    {
                      maxSpeed = 0.0f;
                      return;
                    }
                    break;
                  case RoadBaseAI.TrafficLightState.Red:
                    maxSpeed = 0.0f;
                    return;
                }
              }
            }
          }
        }
        // With no stop rule hit, speed is worked out exactly as in the simpler overload, including
        // the wetness and condition factors.
        NetInfo info1 = instance.m_segments.m_buffer[(int) position.m_segment].Info;
        if (info1.m_lanes != null && info1.m_lanes.Length > (int) position.m_lane)
          maxSpeed = CustomLogic.CalculateTargetSpeed(vehicleID, ref vehicleData, info1.m_lanes[(int) position.m_lane].m_speedLimit, instance.m_lanes.m_buffer[(int) ((UIntPtr) laneID)].m_curve);
        else
          maxSpeed = CustomLogic.CalculateTargetSpeed(vehicleID, ref vehicleData, 1f, 0.0f);
        if (instance.m_treatWetAsSnow)
        {
          DistrictManager districtManager = Singleton<DistrictManager>.instance;
          byte district = districtManager.GetDistrict(pos);
          if ((districtManager.m_districts.m_buffer[(int) district].m_cityPlanningPolicies & DistrictPolicies.CityPlanning.StuddedTires) != DistrictPolicies.CityPlanning.None)
          {
            maxSpeed *= (float) (1.0 - (double) instance.m_segments.m_buffer[(int) position.m_segment].m_wetness * 0.000588235317729414);
            districtManager.m_districts.m_buffer[(int) district].m_cityPlanningPoliciesEffect |= DistrictPolicies.CityPlanning.StuddedTires;
          }
          else
            maxSpeed *= (float) (1.0 - (double) instance.m_segments.m_buffer[(int) position.m_segment].m_wetness * 0.00117647063545883);
        }
        else
          maxSpeed *= (float) (1.0 - (double) instance.m_segments.m_buffer[(int) position.m_segment].m_wetness * 0.000588235317729414);
        maxSpeed *= (float) (1.0 + (double) instance.m_segments.m_buffer[(int) position.m_segment].m_condition * 0.000588235317729414);
      }
      
      /// <summary>
      /// Acts only at level crossings: the target's speed is capped at 4, and only for the first
      /// slot its height is adjusted. Each pair of public-transport segments at the node, first
      /// from slots 0–6 and second from later slots up to 7, defines a curve between their crossing
      /// points.
      /// </summary>
      private static void CustomUpdateNodeTargetPos(ushort vehicleID, ref Vehicle vehicleData, ushort nodeID, ref NetNode nodeData, ref Vector4 targetPos, int index)
      {
        if ((nodeData.m_flags & NetNode.Flags.LevelCrossing) == NetNode.Flags.None)
          return;
        if ((double) targetPos.w > 4.0)
          targetPos.w = 4f;
        if (index > 0)
          return;
        NetManager instance = Singleton<NetManager>.instance;
        for (int index1 = 0; index1 < 7; ++index1)
        {
          ushort segment1 = nodeData.GetSegment(index1);
          if ((int) segment1 != 0)
          {
            NetInfo info1 = instance.m_segments.m_buffer[(int) segment1].Info;
            if (info1.m_class.m_service == ItemClass.Service.PublicTransport)
            {
              Vector3 position;
              Vector3 direction;
              float radius;
              if (CustomCalculateCrossing(info1, segment1, ref instance.m_segments.m_buffer[(int) segment1], nodeID, out position, out direction, out radius))
              {
                for (int index2 = index1 + 1; index2 < 8; ++index2)
                {
                  ushort segment2 = nodeData.GetSegment(index2);
                  if ((int) segment2 != 0)
                  {
                    NetInfo info2 = instance.m_segments.m_buffer[(int) segment2].Info;
                    if (info2.m_class.m_service == ItemClass.Service.PublicTransport)
                    {
                      Vector3 position2;
                      Vector3 direction2;
                      float radius2;
                      if (CustomCalculateCrossing(info2, segment2, ref instance.m_segments.m_buffer[(int) segment2], nodeID, out position2, out direction2, out radius2))
                      {
                        Vector3 middlePos1;
                        Vector3 middlePos2;
                        NetSegment.CalculateMiddlePoints(position, direction, position2, direction2, true, true, out middlePos1, out middlePos2);
                        float t;
                        // The target's XZ distance to that curve is compared with the radius
                        // interpolated at the closest point t. Within radius + 1 the height
                        // becomes the interpolated track height + 0.1, reduced near the edge;
                        // example: radius 4 at distance 4.5 lowers it by 0.45. The target is only
                        // ever raised.
                        float a = Mathf.Sqrt(Bezier2.XZ(position, middlePos1, middlePos2, position2).DistanceSqr(VectorUtils.XZ(targetPos), out t));
                        float num = radius + (radius2 - radius) * t;
                        if ((double) a < (double) num + 1.0)
                        {
                          float y = position.y + (position2.y - position.y) * t + 0.1f;
                          if ((double) a > (double) num - 1.0)
                            y -= (float) (((double) a - (double) num + 1.0) * 0.300000011920929);
                          if ((double) y > (double) targetPos.y)
                            targetPos.y = y;
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }

      /// <summary>
      /// Averages, over the segment's vehicle and transport lanes, the lane end at the given node
      /// and the direction from its inner control point to that end. Radius is the largest |lane
      /// position| plus half width. The lane list and the info lane array are walked together until
      /// either ends; with no matching lane it returns false and zero outputs.
      /// </summary>
      private static bool CustomCalculateCrossing(NetInfo segmentInfo, ushort segmentID, ref NetSegment segmentData, ushort nodeID, out Vector3 position, out Vector3 direction, out float radius)
      {
        NetManager instance = Singleton<NetManager>.instance;
        position = Vector3.zero;
        direction = Vector3.zero;
        uint lane = segmentData.m_lanes;
        float num = 0.0f;
        radius = 0.0f;
        for (int index = 0; index < segmentInfo.m_lanes.Length && (int) lane != 0; ++index)
        {
          if ((segmentInfo.m_lanes[index].m_laneType & (NetInfo.LaneType.Vehicle | NetInfo.LaneType.TransportVehicle)) != NetInfo.LaneType.None)
          {
            if ((int) segmentData.m_startNode == (int) nodeID)
            {
              position += instance.m_lanes.m_buffer[(int) ((UIntPtr) lane)].m_bezier.a;
              direction += instance.m_lanes.m_buffer[(int) ((UIntPtr) lane)].m_bezier.a - instance.m_lanes.m_buffer[(int) ((UIntPtr) lane)].m_bezier.b;
            }
            else
            {
              position += instance.m_lanes.m_buffer[(int) ((UIntPtr) lane)].m_bezier.d;
              direction += instance.m_lanes.m_buffer[(int) ((UIntPtr) lane)].m_bezier.d - instance.m_lanes.m_buffer[(int) ((UIntPtr) lane)].m_bezier.c;
            }
            ++num;
            radius = Mathf.Max(radius, Mathf.Abs(segmentInfo.m_lanes[index].m_position) + segmentInfo.m_lanes[index].m_width * 0.5f);
          }
          lane = instance.m_lanes.m_buffer[(int) ((UIntPtr) lane)].m_nextLane;
        }
        if ((double) num != 0.0)
        {
          position = position / num;
          direction = VectorUtils.NormalizeXZ(direction);
          return true;
        }
        return false;
      }
    }
  }
}
