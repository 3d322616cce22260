// Stand-in for Valheim's ZSFX: plays one of its clips on its AudioSource, with a pitch and volume
// picked in its ranges and scaled by the modifiers. No audio is heard; the settings are kept.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
	public bool m_playOnAwake = true;
	public AudioClip[] m_audioClips = new AudioClip[0];
	public float m_minPitch = 1f;
	public float m_maxPitch = 1f;
	public float m_minVol = 1f;
	public float m_maxVol = 1f;

	private AudioSource m_audioSource;
	private float m_basePitch = 1f;
	private float m_baseVolume = 1f;
	private float m_pitchModifier = 1f;
	private float m_volumeModifier = 1f;

	private void Awake()
	{
		m_audioSource = GetComponent<AudioSource>();
		if (m_playOnAwake)
		{
			Play();
		}
	}

	public void Play()
	{
		if (m_audioSource == null)
		{
			return;
		}
		if (m_audioClips.Length > 0)
		{
			m_audioSource.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
		}
		m_basePitch = Random.Range(m_minPitch, m_maxPitch);
		m_baseVolume = Random.Range(m_minVol, m_maxVol);
		Apply();
		m_audioSource.Play();
	}

	public void SetPitchModifier(float p)
	{
		m_pitchModifier = p;
		Apply();
	}

	public void SetVolumeModifier(float v)
	{
		m_volumeModifier = v;
		Apply();
	}

	private void Apply()
	{
		if (m_audioSource != null)
		{
			m_audioSource.pitch = m_basePitch * m_pitchModifier;
			m_audioSource.volume = m_baseVolume * m_volumeModifier;
		}
	}
}
