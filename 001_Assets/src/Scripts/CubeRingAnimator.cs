/*
 * Spawns cubeCount copies of cubePrefab as children at Start, then every 0.05 seconds moves each
 * one at most speed units toward its fixed slot on one helix turn around this object, rising to
 * just below height.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
public class CubeRingAnimator : MonoBehaviour
{
public GameObject cubePrefab;
public int cubeCount = 100;
public float speed = 0.1f;
public float radius = 10f;
public float height = 20f;
private List<GameObject> cubes = new List<GameObject>();
void Start(){
for (int i = 0; i < cubeCount; i++) {
GameObject cube=Instantiate(cubePrefab,transform.position,Quaternion.identity);
cube.transform.SetParent(transform);
cubes.Add(cube);
}
StartCoroutine(MoveCubes());
}
IEnumerator MoveCubes(){
while (true) {
MoveCubesL(null);
yield return new WaitForSeconds(0.05f);
}
}
void MoveCubesL(object obj){
float angleStep = Mathf.PI * 2f / cubeCount;
for (int i = 0; i < cubeCount; i++) {
// With 100 cubes and height 20, cube 25 gets angle π/2, so x is 0, z is radius and y is 5.
float angle = i * angleStep;
float x = Mathf.Cos(angle) * radius;
float y = i * height / cubeCount;
float z = Mathf.Sin(angle) * radius;
Vector3 targetPosition = transform.position + new Vector3(x, y, z);
cubes[i].transform.position = Vector3.MoveTowards(cubes[i].transform.position, targetPosition, speed);
}
}
}
