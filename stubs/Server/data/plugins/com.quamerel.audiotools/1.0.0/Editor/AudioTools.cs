// Audio Tools 1.0.0
