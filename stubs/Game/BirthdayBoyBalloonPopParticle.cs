// Stand-in for the class of another enemy mod, BirthdayBoyBalloonPopParticle (that mod is not available
// here): the burst shown when a balloon pops.
using UnityEngine;

public class BirthdayBoyBalloonPopParticle : MonoBehaviour
{
	private Color particleColor = Color.white;

	public void ChangeParticleColor(Color color)
	{
		particleColor = color;
		foreach (ParticleSystem particle in GetComponentsInChildren<ParticleSystem>(true))
		{
			ParticleSystem.MainModule main = particle.main;
			main.startColor = color;
		}
	}

	public void PlayParticle()
	{
		foreach (ParticleSystem particle in GetComponentsInChildren<ParticleSystem>(true)) particle.Play();
	}
}
