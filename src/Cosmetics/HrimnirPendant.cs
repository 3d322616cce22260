using RelicsOfAsgard.Efectos;
using UnityEngine;

namespace RelicsOfAsgard.Cosmetics
{
	/// <summary>
	/// Colgante de la capucha de Hrimnir que oscila con inercia y gravedad.
	/// </summary>
	[DefaultExecutionOrder(1100)]
	public sealed class HrimnirPendant : MonoBehaviour
	{
		[Range(1f, 15f)]
		public float damping = 5.2f;
		[Range(30f, 120f)]
		public float maximumAngle = 96f;

		public Vector3 localTip;
		public Vector3 localOutward;

		private Quaternion restRotation;
		private Vector3 previousAnchor;
		private Vector3 tip;
		private Vector3 velocity;
		private bool initialized;

		private void Awake()
		{
			restRotation = transform.localRotation;
		}

		private void OnEnable()
		{
			// Re-enabling forces a reset on the next step, so the tip does not jump from a stale
			// position.
			initialized = false;
		}

		private void OnDisable()
		{
			if (initialized)
			{
				transform.localRotation = restRotation;
			}
			initialized = false;
		}

		private void LateUpdate()
		{
			Step(Time.deltaTime);
		}

		private void Step(float dt)
		{
			Vector3 anchor = transform.position;
			// La rotación de reposo se toma respecto al padre: partir de la rotación
			// actual acumularía el giro de los frames anteriores.
			Quaternion restWorldRotation = transform.parent ? transform.parent.rotation * restRotation : restRotation;
			Vector3 restTip = restWorldRotation * Vector3.Scale(localTip, transform.lossyScale);
			float restLength = restTip.magnitude;
			if (restLength < 0.0001f)
			{
				return;
			}

			Vector3 restDirection = restTip / restLength;
			Vector3 outward = (restWorldRotation * localOutward).normalized;
			// Resets instead of simulating on the first step, after a hitch over 0.12 s, or when
			// the anchor moves more than four pendant lengths in one frame (16 is 4 squared).
			if (!initialized || dt > 0.12f || (anchor - previousAnchor).sqrMagnitude > restLength * restLength * 16f)
			{
				tip = anchor + restTip;
				previousAnchor = anchor;
				velocity = Vector3.zero;
				transform.localRotation = restRotation;
				initialized = true;
				return;
			}
			if (dt <= 0f)
			{
				return;
			}

			// Sub-steps are at most 1/120 s. For example, dt 0.05 gives 6 steps of about 0.0083 s.
			int subSteps = Mathf.CeilToInt(dt * 120f);
			float step = dt / subSteps;
			// Damping per sub-step is exponential, so the loss per second does not depend on how
			// many sub-steps are taken.
			float loss = Mathf.Exp(-damping * step);
			Vector3 anchorStep = (anchor - previousAnchor) / subSteps;
			for (int i = 1; i <= subSteps; i++)
			{
				Vector3 anchorSample = previousAnchor + i * anchorStep;
				Vector3 previousTip = tip;
				velocity = velocity * loss + Vector3.down * (9.81f * step);
				Vector3 target = tip + velocity * step - anchorSample;
				Vector3 desired = target.sqrMagnitude > 1e-10f ? target.normalized : restDirection;
				float outwardComponent = Vector3.Dot(desired, outward);
				// Removes the inward component, so the pendant never swings through the side
				// opposite localOutward.
				if (outwardComponent < 0f)
				{
					desired -= outwardComponent * outward;
				}
				// Si apuntaba justo hacia dentro no queda dirección: se vuelve a la de reposo.
				if (desired.sqrMagnitude < 1e-8f)
				{
					desired = restDirection;
				}
				desired = Vector3.RotateTowards(restDirection, desired.normalized,
					maximumAngle * Mathf.Deg2Rad, 0f);
				tip = anchorSample + restLength * desired;
				// Velocity is rebuilt from the constrained position, so the fixed length and the
				// angle limit also limit the speed.
				velocity = (tip - previousTip) / step;
			}
			previousAnchor = anchor;

			// FromToRotation convierte el vector reposo en vector global. Multiplicarla por
			// la rotación completa de reposo conserva el giro natural de todo el conjunto.
			transform.rotation = Quaternion.FromToRotation(restDirection, (tip - anchor).normalized) * restWorldRotation;
		}
	}
}
