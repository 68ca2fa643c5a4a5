/*
 * Leaves the object alone for life seconds, then stops its physics, sinks it and shrinks it over
 * 1.6 seconds before destroying it.
 */
using UnityEngine;
namespace NR.Fx {
  public class NrChunk : MonoBehaviour {
    public  float life = 10f;
    private float t; private Vector3 scale;
    void Start(){ scale = transform.localScale; }
    void Update(){
      t += Time.deltaTime;
      if (t < life) return;
      var rb = GetComponent<Rigidbody>();
      if (rb && !rb.isKinematic) { rb.isKinematic = true; var col=GetComponent<Collider>(); if (col) col.enabled=false; }
      // k goes from 0 to 1 over 1.6 s past life, so at k=0.5 the scale is 1-0.25=0.75 of the
      // starting scale.
      float k = (t - life) / 1.6f;
      transform.position += Vector3.down * 0.25f * Time.deltaTime;
      transform.localScale = scale * Mathf.Clamp01(1f - k*k);
      if (k >= 1f) Object.Destroy(gameObject);
    }
  }
}
