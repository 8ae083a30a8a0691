print("Sample Files loaded")
