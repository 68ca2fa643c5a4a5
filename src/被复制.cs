/*
 * Destroys its GameObject ten seconds after Start, ending the copied ability.
 */
using System.Collections;
using UnityEngine;

public class 被复制 : MonoBehaviour
{
    void Start() => StartCoroutine(Call());

    IEnumerator Call()
    {
        yield return new WaitForSeconds(10);
        Destroy(gameObject);
    }
}
